// Stands for the file that Silverlight's XAML compiler generates from Page.xaml.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace HDViewSL
{
    public partial class Page
    {
        internal Grid layoutRoot;
        internal TextBlock messageTextBlock;
        internal MultiScaleImage multiScaleImage;
        internal Border toolbar;
        internal Button fullScreenButton;
        internal Button homeButton;
        internal RepeatButton zoomInButton;
        internal RepeatButton zoomOutButton;

        public void InitializeComponent()
        {
            Application.LoadComponent(this, new Uri("/HDViewSL;component/Page.xaml", UriKind.Relative));
            layoutRoot = (Grid)FindName("layoutRoot");
            messageTextBlock = (TextBlock)FindName("messageTextBlock");
            multiScaleImage = (MultiScaleImage)FindName("multiScaleImage");
            toolbar = (Border)FindName("toolbar");
            fullScreenButton = (Button)FindName("fullScreenButton");
            homeButton = (Button)FindName("homeButton");
            zoomInButton = (RepeatButton)FindName("zoomInButton");
            zoomOutButton = (RepeatButton)FindName("zoomOutButton");
        }
    }
}
