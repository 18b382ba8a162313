/*
 * Stands in for System.Windows.Interactivity (the Blend SDK behaviours package), which is not
 * served here: Behavior<T> and the Interaction.Behaviors attached collection, so a behaviour
 * declared in XAML is attached to its element and detached when removed; and the
 * Interaction.Triggers attached collection with EventTrigger and InvokeCommandAction, so the
 * event named on an element runs the bound command. Triggers and actions are Freezables held in
 * Freezable collections, which gives them the element's DataContext for their bindings.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Reflection;
using System.Windows.Input;
using System.Windows.Markup;

namespace System.Windows.Interactivity
{
    public abstract class Behavior : DependencyObject
    {
        internal abstract void Attach(DependencyObject associatedObject);
        internal abstract void Detach();
    }

    public abstract class Behavior<T> : Behavior where T : DependencyObject
    {
        protected T AssociatedObject { get; private set; }

        protected virtual void OnAttached()
        {
        }

        protected virtual void OnDetaching()
        {
        }

        internal override void Attach(DependencyObject associatedObject)
        {
            AssociatedObject = (T)associatedObject;
            OnAttached();
        }

        internal override void Detach()
        {
            OnDetaching();
            AssociatedObject = null;
        }
    }

    /// <summary>The behaviours of one element: each is attached on add and detached on removal.</summary>
    public class BehaviorCollection : Collection<Behavior>
    {
        private readonly DependencyObject _owner;

        internal BehaviorCollection(DependencyObject owner)
        {
            _owner = owner;
        }

        protected override void InsertItem(int index, Behavior item)
        {
            base.InsertItem(index, item);
            item.Attach(_owner);
        }

        protected override void RemoveItem(int index)
        {
            this[index].Detach();
            base.RemoveItem(index);
        }
    }

    public abstract class TriggerAction : Freezable
    {
        internal abstract void Invoke();
    }

    /// <summary>Runs its actions, in order, when it fires.</summary>
    [ContentProperty("Actions")]
    public abstract class TriggerBase : Freezable
    {
        private static readonly DependencyProperty ActionsProperty =
            DependencyProperty.Register("ShadowActions", typeof(FreezableCollection<TriggerAction>), typeof(TriggerBase));

        protected TriggerBase()
        {
            // Held as a property value, so the actions take this trigger as their inheritance context.
            SetValue(ActionsProperty, new FreezableCollection<TriggerAction>());
        }

        public FreezableCollection<TriggerAction> Actions => (FreezableCollection<TriggerAction>)GetValue(ActionsProperty);

        internal abstract void Attach(DependencyObject associatedObject);

        protected void InvokeActions()
        {
            foreach (TriggerAction action in Actions)
            {
                action.Invoke();
            }
        }
    }

    /// <summary>Fires when its element raises the CLR event named by EventName.</summary>
    public class EventTrigger : TriggerBase
    {
        public string EventName { get; set; }

        internal override void Attach(DependencyObject associatedObject)
        {
            EventInfo eventInfo = associatedObject.GetType().GetEvent(EventName);
            MethodInfo handler = typeof(EventTrigger).GetMethod(nameof(OnEvent), BindingFlags.NonPublic | BindingFlags.Instance);
            eventInfo.AddEventHandler(associatedObject, Delegate.CreateDelegate(eventInfo.EventHandlerType, this, handler));
        }

        private void OnEvent(object sender, EventArgs e)
        {
            InvokeActions();
        }

        protected override Freezable CreateInstanceCore() => new EventTrigger();
    }

    /// <summary>Executes Command when it can execute.</summary>
    public class InvokeCommandAction : TriggerAction
    {
        public static readonly DependencyProperty CommandProperty =
            DependencyProperty.Register(nameof(Command), typeof(ICommand), typeof(InvokeCommandAction));

        public ICommand Command
        {
            get => (ICommand)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        internal override void Invoke()
        {
            if (Command != null && Command.CanExecute(null))
            {
                Command.Execute(null);
            }
        }

        protected override Freezable CreateInstanceCore() => new InvokeCommandAction();
    }

    public static class Interaction
    {
        // Registered under another name so XAML goes through GetBehaviors, which creates the collection.
        private static readonly DependencyProperty BehaviorsProperty =
            DependencyProperty.RegisterAttached("ShadowBehaviors", typeof(BehaviorCollection), typeof(Interaction));

        private static readonly DependencyProperty TriggersProperty =
            DependencyProperty.RegisterAttached("ShadowTriggers", typeof(FreezableCollection<TriggerBase>), typeof(Interaction));

        /// <summary>The triggers of one element: each is attached to it when added.</summary>
        public static FreezableCollection<TriggerBase> GetTriggers(DependencyObject obj)
        {
            var triggers = (FreezableCollection<TriggerBase>)obj.GetValue(TriggersProperty);
            if (triggers == null)
            {
                triggers = new FreezableCollection<TriggerBase>();
                ((INotifyCollectionChanged)triggers).CollectionChanged += (sender, e) =>
                {
                    foreach (TriggerBase trigger in e.NewItems ?? Array.Empty<TriggerBase>())
                    {
                        trigger.Attach(obj);
                    }
                };
                obj.SetValue(TriggersProperty, triggers);
            }
            return triggers;
        }

        public static BehaviorCollection GetBehaviors(DependencyObject obj)
        {
            var behaviors = (BehaviorCollection)obj.GetValue(BehaviorsProperty);
            if (behaviors == null)
            {
                behaviors = new BehaviorCollection(obj);
                obj.SetValue(BehaviorsProperty, behaviors);
            }
            return behaviors;
        }
    }
}
