using System;
using System.Windows;
using System.Windows.Input;

namespace HDViewSL
{
    // Raises MouseWheel for each turn of the mouse wheel over the given element.
    public class MouseWheelHelper
    {
        public event EventHandler<MouseWheelEventArgs> MouseWheel;

        public MouseWheelHelper(UIElement element)
        {
            element.MouseWheel += new MouseWheelEventHandler(Element_MouseWheel);
        }

        private void Element_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (MouseWheel != null)
            {
                MouseWheel(sender, e);
            }
        }
    }
}
