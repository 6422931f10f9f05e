/*
 * Checks AnimateImage on a two-frame GIF loaded from the working directory: playing must fire
 * OnFrameChanged within five seconds and leave frame 1 after Stop, Reset goes back to frame 0, and
 * a plain bitmap does not animate.
 */
using System.Drawing;
using System.Threading;
using Ax.Drawing;
using Xunit;

namespace Ax.Tests
{
	public class AnimateImageTests
	{
		[Fact]
		public void PlayAdvancesFramesAndResetGoesBackToFirst()
		{
			AnimateImage animate = new AnimateImage(Image.FromFile("anim.gif"));
			Assert.True(animate.CanAnimate);
			Assert.Equal(2, animate.FrameCount);

			AutoResetEvent changed = new AutoResetEvent(false);
			animate.OnFrameChanged += (s, e) => changed.Set();
			animate.Play();
			Assert.True(changed.WaitOne(5000));
			animate.Stop();
			Assert.Equal(1, animate.CurrentFrame);

			animate.Reset();
			Assert.Equal(0, animate.CurrentFrame);
		}

		[Fact]
		public void SingleFrameImageDoesNotAnimate()
		{
			AnimateImage animate = new AnimateImage(new Bitmap(2, 2));
			Assert.False(animate.CanAnimate);
			Assert.Equal(1, animate.FrameCount);
		}
	}
}
