// Stand-in for Silverlight: the element tree that Page.xaml builds. It lays out plainly (every
// child takes its parent's size) and draws nothing.
using System.Collections.ObjectModel;
using System.Windows.Input;
using System.Windows.Media;

namespace System.Windows
{
    public sealed class DependencyProperty { }

    public class DependencyObject
    {
        readonly Dictionary<DependencyProperty, object> values = new Dictionary<DependencyProperty, object>();
        public void SetValue(DependencyProperty property, object value) => values[property] = value;
        /// <summary>
        /// An unset property gives null here, while Silverlight gives the property's default value.
        /// </summary>
        public object GetValue(DependencyProperty property) => values.TryGetValue(property, out object value) ? value : null;
    }

    public class UIElement : DependencyObject
    {
        public double Opacity { get; set; } = 1;
        public Visibility Visibility { get; set; }

        public event KeyEventHandler KeyDown;
        public event MouseEventHandler MouseEnter;
        public event MouseEventHandler MouseLeave;
        public event MouseEventHandler MouseMove;
        public event MouseButtonEventHandler MouseLeftButtonDown;
        public event MouseButtonEventHandler MouseLeftButtonUp;
        public event MouseWheelEventHandler MouseWheel;

        /// <summary>
        /// Capture always succeeds here and release does nothing. In Silverlight, capture can fail
        /// and return false.
        /// </summary>
        public bool CaptureMouse() => true;
        public void ReleaseMouseCapture() { }
    }

    public class FrameworkElement : UIElement
    {
        public string Name { get; set; }
        public double ActualWidth { get; private set; }
        public double ActualHeight { get; private set; }
        public event SizeChangedEventHandler SizeChanged;

        internal virtual IEnumerable<FrameworkElement> LogicalChildren => Enumerable.Empty<FrameworkElement>();

        internal IEnumerable<FrameworkElement> Descendants() => LogicalChildren.SelectMany(child => child.Descendants()).Prepend(this);

        public object FindName(string name) => Descendants().FirstOrDefault(element => element.Name == name);

        internal void SetSize(double width, double height)
        {
            if (width != ActualWidth || height != ActualHeight)
            {
                ActualWidth = width;
                ActualHeight = height;
                SizeChanged?.Invoke(this, new SizeChangedEventArgs(new Size(width, height)));
            }
            foreach (FrameworkElement child in LogicalChildren)
            {
                child.SetSize(width, height);
            }
        }

        internal void Adopt(FrameworkElement child) => child?.SetSize(ActualWidth, ActualHeight);
    }

    public static class VisualStateManager
    {
        static readonly DependencyProperty VisualStateGroupsProperty = new DependencyProperty();

        public static IList<VisualStateGroup> GetVisualStateGroups(FrameworkElement element)
        {
            if (element.GetValue(VisualStateGroupsProperty) == null)
            {
                element.SetValue(VisualStateGroupsProperty, new List<VisualStateGroup>());
            }
            return (IList<VisualStateGroup>)element.GetValue(VisualStateGroupsProperty);
        }

        // Applies the state's animations at once; what the group's earlier state set is put back first.
        public static bool GoToState(Controls.Control control, string stateName, bool useTransitions)
        {
            // useTransitions is ignored, the control must be a UserControl, and only
            // DoubleAnimation children are handled. Silverlight's GoToState runs transitions and
            // works on any Control.
            var root = (FrameworkElement)((Controls.UserControl)control).Content;
            foreach (VisualStateGroup group in GetVisualStateGroups(root))
            {
                VisualState state = group.States.FirstOrDefault(s => s.Name == stateName);
                if (state != null)
                {
                    group.Undo.ForEach(undo => undo());
                    group.Undo.Clear();
                    foreach (Media.Animation.DoubleAnimation animation in state.Storyboard?.Children ?? new List<Media.Animation.Timeline>())
                    {
                        object target = root.FindName(Media.Animation.Storyboard.GetTargetName(animation));
                        var property = target.GetType().GetProperty(Media.Animation.Storyboard.GetTargetProperty(animation));
                        object old = property.GetValue(target);
                        group.Undo.Add(() => property.SetValue(target, old));
                        property.SetValue(target, animation.To);
                    }
                    return true;
                }
            }
            return false;
        }
    }

    public class VisualStateGroup
    {
        public string Name { get; set; }
        public List<VisualState> States { get; } = new List<VisualState>();
        internal List<Action> Undo { get; } = new List<Action>();
    }

    public class VisualState
    {
        public string Name { get; set; }
        public Media.Animation.Storyboard Storyboard { get; set; }
    }
}

namespace System.Windows.Media.Animation
{
    public abstract class Timeline
    {
        internal string TargetName, TargetProperty;
    }

    public class Storyboard : Timeline
    {
        public List<Timeline> Children { get; } = new List<Timeline>();
        public static void SetTargetName(Timeline timeline, string name) => timeline.TargetName = name;
        public static string GetTargetName(Timeline timeline) => timeline.TargetName;
        /// <summary>
        /// The path is a plain property name here, where Silverlight takes a PropertyPath.
        /// </summary>
        public static void SetTargetProperty(Timeline timeline, string path) => timeline.TargetProperty = path;
        public static string GetTargetProperty(Timeline timeline) => timeline.TargetProperty;
    }

    public class DoubleAnimation : Timeline
    {
        public double To { get; set; }
    }
}

namespace System.Windows.Controls
{
    public class Control : FrameworkElement
    {
        /// <summary>
        /// Always true here. In Silverlight, Focus returns false when the control cannot take
        /// focus.
        /// </summary>
        public bool Focus() => true;
    }

    public class UserControl : Control
    {
        FrameworkElement content;
        public UIElement Content
        {
            get => content;
            set { content = (FrameworkElement)value; Adopt(content); }
        }
        internal override IEnumerable<FrameworkElement> LogicalChildren => content == null ? base.LogicalChildren : new[] { content };
    }

    public class UIElementCollection : Collection<UIElement>
    {
        readonly FrameworkElement owner;
        internal UIElementCollection(FrameworkElement owner) { this.owner = owner; }

        protected override void InsertItem(int index, UIElement item)
        {
            base.InsertItem(index, item);
            owner.Adopt((FrameworkElement)item);
        }
    }

    public class Panel : FrameworkElement
    {
        public Panel() { Children = new UIElementCollection(this); }
        public UIElementCollection Children { get; }
        public Brush Background { get; set; }
        internal override IEnumerable<FrameworkElement> LogicalChildren => Children.Cast<FrameworkElement>();
    }

    public class Grid : Panel { }

    public class StackPanel : Panel { }

    public class Canvas : Panel
    {
        public static readonly DependencyProperty ZIndexProperty = new DependencyProperty();
    }

    public class Border : FrameworkElement
    {
        FrameworkElement child;
        public UIElement Child
        {
            get => child;
            set { child = (FrameworkElement)value; Adopt(child); }
        }
        internal override IEnumerable<FrameworkElement> LogicalChildren => child == null ? base.LogicalChildren : new[] { child };
    }

    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; }
        public Brush Foreground { get; set; }
    }

    public static class ToolTipService
    {
        static readonly DependencyProperty ToolTipProperty = new DependencyProperty();
        public static void SetToolTip(DependencyObject element, object value) => element.SetValue(ToolTipProperty, value);
        public static object GetToolTip(DependencyObject element) => element.GetValue(ToolTipProperty);
    }
}

namespace System.Windows.Controls.Primitives
{
    public class ButtonBase : Control
    {
        public event RoutedEventHandler Click;
    }

    public class RepeatButton : ButtonBase { }
}

namespace System.Windows.Controls
{
    public class Button : Primitives.ButtonBase { }
}
