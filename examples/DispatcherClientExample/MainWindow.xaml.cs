// Sends two methods through 002's MethodDispatcher to the instrument at InstrumentAddress (App.config; the TCP
// instrument stand-in, stubs/TcpInstrumentStandIn) and lists the replies. The window is the dispatcher's Control.
using System;
using System.Windows;
using DispatcherClient;

namespace DispatcherClientExample
{
    public partial class MainWindow : Window
    {
        private readonly MethodDispatcher _methodDispatcher = new MethodDispatcher();

        public MainWindow()
        {
            InitializeComponent();
            // The methods run on 002's worker thread; replies reach the list through the window's dispatcher.
            var methods = new InstrumentMethods { Reply = text => Dispatcher.BeginInvoke(new Action(() => Replies.Items.Add(text))) };
            _methodDispatcher.DummyControl = this;
            _methodDispatcher.GuiEnabling = enabled => Buttons.IsEnabled = enabled;
            _methodDispatcher.Init(methods);
        }

        private void OnStoreClick(object sender, RoutedEventArgs e) { Send(InstrumentMethods.StoreValue); }

        private void OnReadClick(object sender, RoutedEventArgs e) { Send(InstrumentMethods.ReadValue); }

        private void Send(uint method)
        {
            if (!_methodDispatcher.TcpCommunication(new MethodDispatcherParameters { cmd = method, guiswitchon = true }, null))
                Replies.Items.Add("Not sent: busy, or no instrument at InstrumentAddress port 12000");
        }
    }

    /// <summary>The two methods: store a value under instrument command 0x10, then read it back.</summary>
    public class InstrumentMethods : MethodsParentClass
    {
        public const uint StoreValue = 1, ReadValue = 2;
        private const uint Command = 0x10;
        private readonly Request _request = new Request();
        public Action<string> Reply;

        [MethodsTcp(CommandExecute = StoreValue)]
        public int Store(object parameters)
        {
            Show("Store 42", TcpCommClient.SendAndReceive(_request.CreateRequest(Command, 1, 42)));
            return 0;
        }

        [MethodsTcp(CommandExecute = ReadValue)]
        public int Read(object parameters)
        {
            Show("Read back", TcpCommClient.SendAndReceive(_request.CreateRequest(Command, 2)));
            return 0;
        }

        /// <summary>002's reply is 21 bytes: command at 10, request id at 14, message at 16.</summary>
        private void Show(string method, byte[] reply)
        {
            Reply(reply == null || reply.Length != 21
                ? method + ": no reply"
                : method + ": reply to command " + BitConverter.ToUInt32(reply, 10) + ", request " + BitConverter.ToUInt16(reply, 14) + ", message " + BitConverter.ToInt32(reply, 16));
        }
    }
}
