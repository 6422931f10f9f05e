/*
 * Wraps an Image so that a multi-frame picture such as an animated GIF can be played, stopped and
 * rewound, and reports each frame step through OnFrameChanged. The constructor decides once
 * whether the image can animate and, if so, how many frames its first frame dimension holds. Play
 * hands OnFrameChange to ImageAnimator, which calls it as each frame comes due. OnFrameChange then
 * advances the class's own frame counter and selects that frame on the shared image. Every access
 * that changes the image's active frame locks on the image object itself, so callers drawing the
 * image can lock on it too.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;

namespace Ax.Drawing
{
    /// <summary>
    /// 动态图片,类似Gif动画。
    /// </summary>
    public class AnimateImage
    {
        /// <summary>
        /// The wrapped image; it is also the lock object for every frame selection.
        /// </summary>
        private Image _image;
        /// <summary>
        /// Set only when the image can animate; Reset and OnFrameChange rely on that.
        /// </summary>
        private FrameDimension _Dimension;
        private EventHandler<EventArgs> _FrameChanged;

        private bool _CanAnimate;
        /// <summary>
        /// Stays 1 for an image that cannot animate.
        /// </summary>
        private int _FrameCount = 1;
        private int _CurrentFrame = 0;

        public AnimateImage(Image img)
        {
            _image = img;
            lock (_image)
            {
                _CanAnimate = ImageAnimator.CanAnimate(_image);
                if (_CanAnimate)
                {
                    _Dimension = new FrameDimension(_image.FrameDimensionsList[0]);
                    _FrameCount = _image.GetFrameCount(_Dimension);
                }
            }
        }

        /// <summary>
        /// 当前活动对象发生改变
        /// </summary>
        public event EventHandler<EventArgs> OnFrameChanged
        {
            add
            {
                // Lock-free subscribe: builds the combined delegate and swaps it in only if the
                // field still holds the value read, otherwise retries with the newer value.
                EventHandler<EventArgs> current = _FrameChanged;
                EventHandler<EventArgs> newHandler;
                EventHandler<EventArgs> comparand;
                do
                {
                    comparand = current;
                    newHandler = (EventHandler<EventArgs>)Delegate.Combine(comparand, value);
                    current = System.Threading.Interlocked.CompareExchange<EventHandler<EventArgs>>(ref _FrameChanged, newHandler, comparand);
                } while (comparand != current);
            }
            remove
            {
                // Same compare-and-swap retry as add, but removing the handler.
                EventHandler<EventArgs> current = _FrameChanged;
                EventHandler<EventArgs> newHandler;
                EventHandler<EventArgs> comparand;
                do
                {
                    comparand = current;
                    newHandler = (EventHandler<EventArgs>)Delegate.Remove(comparand, value);
                    current = System.Threading.Interlocked.CompareExchange<EventHandler<EventArgs>>(ref _FrameChanged, newHandler, comparand);
                } while (comparand != current);
            }
        }

        /// <summary>
        /// 获取当前对象渲染效果的活动图像。
        /// </summary>
        public Image Image
        {
            get { return _image; }
        }

        /// <summary>
        /// 是否能够进行动画
        /// </summary>
        public bool CanAnimate
        {
            get { return _CanAnimate; }
        }

        /// <summary>
        /// 帧动画的帧数
        /// </summary>
        public int FrameCount
        {
            get { return _FrameCount; }
        }

        /// <summary>
        /// 当前的动画帧
        /// </summary>
        public int CurrentFrame
        {
            get { return _CurrentFrame; }
        }

        /// <summary>
        /// 继续已停止的图像动画。
        /// </summary>
        public void Play()
        {
            if (_image == null)
                return;
            if (_CanAnimate)
            {
                lock (_image)
                {
                    // The frame timing comes from ImageAnimator, while the frame index is kept
                    // here by OnFrameChange.
                    ImageAnimator.Animate(_image, OnFrameChange);
                }
            }
        }

        /// <summary>
        /// 停止动画。
        /// </summary>
        public void Stop()
        {
            if (_CanAnimate)
            {
                lock (_image)
                {
                    ImageAnimator.StopAnimate(_image, OnFrameChange);
                }
            }
        }

        /// <summary>
        /// 重置图片动画
        /// </summary>
        public void Reset()
        {
            if (_CanAnimate)
            {
                // Stops further callbacks before rewinding, so a pending step does not move the
                // frame right after it is set to 0.
                ImageAnimator.StopAnimate(_image, OnFrameChange);
                lock (_image)
                {
                    _image.SelectActiveFrame(_Dimension, 0);
                    _CurrentFrame = 0;
                }
            }
        }

        private void OnFrameChange(object s, EventArgs e)
        {
            // Wraps past the last frame, e.g. with 3 frames the index goes 0, 1, 2, then 3 >= 3
            // gives 0.
            _CurrentFrame = (_CurrentFrame + 1) >= _FrameCount ? 0 : _CurrentFrame + 1;
            lock (_image)
            {
                _image.SelectActiveFrame(_Dimension, _CurrentFrame);
            }

            if (_FrameChanged != null)
            {
                // The sender passed is the image, not this wrapper.
                _FrameChanged(_image, e);
            }
        }
    }
}
