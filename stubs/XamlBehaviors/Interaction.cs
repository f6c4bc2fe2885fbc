// Stand-in for Microsoft.Xaml.Behaviors.Wpf (package not served): Interaction.Behaviors, Behavior<T> and
// BehaviorCollection, as NodeEntity.xaml uses them. A behavior is attached to the element whose Interaction.Behaviors
// holds it, and detached when it is taken out. Compiled into the app, whose XAML maps i: to the clr-namespace (the
// markup compiler does not read XmlnsDefinition from the assembly it compiles).
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;

namespace Microsoft.Xaml.Behaviors
{
    public static class Interaction
    {
        private static readonly DependencyPropertyKey BehaviorsPropertyKey =
            DependencyProperty.RegisterAttachedReadOnly("ShadowBehaviors", typeof(BehaviorCollection), typeof(Interaction), new PropertyMetadata(null));

        public static readonly DependencyProperty BehaviorsProperty = BehaviorsPropertyKey.DependencyProperty;

        /// <summary>
        /// The element's behaviors, created on first use (XAML adds to this collection).
        /// </summary>
        public static BehaviorCollection GetBehaviors(DependencyObject obj)
        {
            var behaviors = (BehaviorCollection)obj.GetValue(BehaviorsProperty);
            if (behaviors == null)
            {
                behaviors = new BehaviorCollection(obj);
                obj.SetValue(BehaviorsPropertyKey, behaviors);
            }
            return behaviors;
        }
    }

    public abstract class Behavior : DependencyObject
    {
        public DependencyObject AssociatedObject { get; private set; }

        internal void Attach(DependencyObject associatedObject)
        {
            AssociatedObject = associatedObject;
            OnAttached();
        }

        internal void Detach()
        {
            OnDetaching();
            AssociatedObject = null;
        }

        protected virtual void OnAttached()
        {
        }

        protected virtual void OnDetaching()
        {
        }
    }

    public abstract class Behavior<T> : Behavior where T : DependencyObject
    {
        public new T AssociatedObject => (T)base.AssociatedObject;
    }

    public class BehaviorCollection : ObservableCollection<Behavior>
    {
        private readonly DependencyObject _associatedObject;

        internal BehaviorCollection(DependencyObject associatedObject)
        {
            _associatedObject = associatedObject;
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            foreach (Behavior behavior in e.OldItems ?? Array.Empty<Behavior>())
                behavior.Detach();
            foreach (Behavior behavior in e.NewItems ?? Array.Empty<Behavior>())
                behavior.Attach(_associatedObject);
            base.OnCollectionChanged(e);
        }

        protected override void ClearItems()
        {
            foreach (var behavior in this)
                behavior.Detach();
            base.ClearItems();
        }
    }
}
