// Replacement for System.Windows.Interactivity (not served here): behaviours that attach to one
// element, and Interaction.Behaviors, the attached collection that attaches them.
using System.Collections.Specialized;
using System.Linq;

namespace System.Windows.Interactivity
{
    public interface IAttachedObject
    {
        DependencyObject AssociatedObject { get; }
        void Attach(DependencyObject dependencyObject);
        void Detach();
    }

    /// <summary>Logic attached to one element of the type given at construction.</summary>
    public abstract class Behavior : Freezable, IAttachedObject
    {
        private readonly Type _associatedType;
        private DependencyObject _associatedObject;

        protected Behavior(Type associatedType)
        {
            _associatedType = associatedType;
        }

        protected DependencyObject AssociatedObject => _associatedObject;

        DependencyObject IAttachedObject.AssociatedObject => _associatedObject;

        protected Type AssociatedType => _associatedType;

        public void Attach(DependencyObject dependencyObject)
        {
            if (ReferenceEquals(dependencyObject, _associatedObject)) return;
            if (_associatedObject != null)
                throw new InvalidOperationException("A behavior can be attached to one object only.");
            if (dependencyObject != null && !_associatedType.IsInstanceOfType(dependencyObject))
                throw new InvalidOperationException($"{GetType().Name} can only be attached to a {_associatedType.Name}.");
            _associatedObject = dependencyObject;
            OnAttached();
        }

        public void Detach()
        {
            OnDetaching();
            _associatedObject = null;
        }

        protected virtual void OnAttached()
        {
        }

        protected virtual void OnDetaching()
        {
        }

        protected override Freezable CreateInstanceCore() => (Freezable)Activator.CreateInstance(GetType());
    }

    public abstract class Behavior<T> : Behavior where T : DependencyObject
    {
        protected Behavior() : base(typeof(T))
        {
        }

        protected new T AssociatedObject => (T)base.AssociatedObject;
    }

    /// <summary>The behaviours of one element: each one added is attached to it, each one removed detached.</summary>
    public sealed class BehaviorCollection : FreezableCollection<Behavior>
    {
        private readonly System.Collections.Generic.List<Behavior> _attached = new System.Collections.Generic.List<Behavior>();
        private DependencyObject _associatedObject;

        public BehaviorCollection()
        {
            ((INotifyCollectionChanged)this).CollectionChanged += OnCollectionChanged;
        }

        public DependencyObject AssociatedObject => _associatedObject;

        public void Attach(DependencyObject dependencyObject)
        {
            if (ReferenceEquals(dependencyObject, _associatedObject)) return;
            if (_associatedObject != null)
                throw new InvalidOperationException("A behavior collection can be attached to one object only.");
            _associatedObject = dependencyObject;
            foreach (var behavior in this)
            {
                behavior.Attach(dependencyObject);
                _attached.Add(behavior);
            }
        }

        public void Detach()
        {
            foreach (var behavior in _attached) behavior.Detach();
            _attached.Clear();
            _associatedObject = null;
        }

        protected override Freezable CreateInstanceCore() => new BehaviorCollection();

        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (_associatedObject == null) return;
            // Compared with the list of attached ones, so a Clear (which lists no old items) detaches too.
            foreach (var removed in _attached.Where(b => !Contains(b)).ToList())
            {
                removed.Detach();
                _attached.Remove(removed);
            }
            foreach (var added in this.Where(b => !_attached.Contains(b)).ToList())
            {
                added.Attach(_associatedObject);
                _attached.Add(added);
            }
        }
    }

    public static class Interaction
    {
        // Registered under another name than the accessor, so XAML goes through GetBehaviors and
        // adds to the collection rather than replacing it.
        private static readonly DependencyProperty BehaviorsProperty = DependencyProperty.RegisterAttached(
            "ShadowBehaviors", typeof(BehaviorCollection), typeof(Interaction), new PropertyMetadata(null, OnBehaviorsChanged));

        public static BehaviorCollection GetBehaviors(DependencyObject obj)
        {
            var behaviors = (BehaviorCollection)obj.GetValue(BehaviorsProperty);
            if (behaviors == null)
            {
                behaviors = new BehaviorCollection();
                obj.SetValue(BehaviorsProperty, behaviors);
            }
            return behaviors;
        }

        private static void OnBehaviorsChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            ((BehaviorCollection)e.OldValue)?.Detach();
            ((BehaviorCollection)e.NewValue)?.Attach(obj);
        }
    }
}
