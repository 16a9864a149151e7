using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Autofac;

namespace BrinoZo
{
    public abstract class AsyncFinishable : IAsyncFinishable
    {
        protected abstract Task FinishingAsync();

        protected AsyncFinishable()
        {
        }

        ~AsyncFinishable()
        {
            ThrowIfNotFinished();
        }

        private bool Finished { get; set; }

        protected void ThrowIfFinished()
        {
            if (Finished)
            {
                throw new InvalidOperationException();
            }
        }

        private void ThrowIfNotFinished()
        {
            if (!Finished)
            {
#if DEBUG
                throw new ObjectNotFinishedException();
#endif
            }
        }
        public async Task FinishAsync()
        {
            BrinoZoModule.Resolve<TraceSource>().TraceInformation("Finishing {0}", GetType().Name);
            GC.SuppressFinalize(this);
            Finished = true;
            await FinishingAsync();
            BrinoZoModule.Resolve<TraceSource>().TraceInformation("Finished {0}", GetType().Name);
        }
    }
}
