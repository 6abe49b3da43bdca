// Stand-in for WpfAnimatedGif (not served): an image given an animated source shows that source,
// as a still picture (no frame animation). Compile-only here, since WPF does not run.
using System.Windows.Controls;
using System.Windows.Media;

namespace WpfAnimatedGif
{
    public static class ImageBehavior
    {
        public static void SetAnimatedSource(Image image, ImageSource value)
        {
            image.Source = value;
        }
    }
}
