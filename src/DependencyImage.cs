/*
 * Registers an attached WPF property named Image of type ImageSource with a null default, so any
 * DependencyObject can carry an image that GetImage and SetImage read and write.
 */
using System.Windows;
using System.Windows.Media;

namespace YouTubeDownloader
{
	public class DependencyImage
	{
		public static readonly DependencyProperty ImageProperty;

		public static ImageSource GetImage(DependencyObject obj)
		{
			return (ImageSource)obj.GetValue(ImageProperty);
		}

		public static void SetImage(DependencyObject obj, ImageSource value)
		{
			obj.SetValue(ImageProperty, value);
		}

		static DependencyImage()
		{
			ImageProperty = DependencyProperty.RegisterAttached("Image", typeof(ImageSource), typeof(DependencyImage), new FrameworkPropertyMetadata(null));
		}
	}
}
