/*
 * Gives an image a hover zoom on a centred scale transform. Entering eases the scale to zoomScale
 * and leaving eases it back to 1. A 60 fps dispatcher timer drives each animation.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using System;

namespace QuaroDor._01_Classes
{
    public static class ZoomHelper
    {
        public static void AttachZoomEffect(Image image, double zoomScale = 1.2, int durationMs = 150)
        {
            var transform = new ScaleTransform { ScaleX = 1.0, ScaleY = 1.0 };
            // Any RenderTransform already on the image is replaced.
            image.RenderTransform = transform;
            image.RenderTransformOrigin = new Avalonia.RelativePoint(0.5, 0.5, Avalonia.RelativeUnit.Relative); // center scale

            // The running animation is stopped before the next one starts, so they never fight.
            DispatcherTimer? running = null;
            image.PointerEntered += (_, _) => { running?.Stop(); running = StartZoomAnimation(transform, zoomScale, durationMs); };
            image.PointerExited += (_, _) => { running?.Stop(); running = StartZoomAnimation(transform, 1.0, durationMs); };
        }

        private static DispatcherTimer StartZoomAnimation(ScaleTransform transform, double target, int durationMs)
        {
            // Each animation starts from the current scale, so reversing mid-zoom stays smooth.
            // Only ScaleX is read because both axes stay equal.
            double startX = transform.ScaleX;
            double delta = target - startX;
            // 150 ms gives 9 ticks. Below 17 ms the count is 0, the division gives infinity, and
            // Math.Min snaps to the target on the first tick.
            int frames = durationMs * 60 / 1000;
            int currentFrame = 0;

            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1000.0 / 60) };
            timer.Tick += (_, _) =>
            {
                currentFrame++;
                double progress = Math.Min(1, currentFrame / (double)frames);
                double eased = startX + (delta * EaseOutCubic(progress));

                transform.ScaleX = eased;
                transform.ScaleY = eased;

                if (progress >= 1)
                    timer.Stop();
            };
            timer.Start();
            return timer;
        }

        /// <summary>
        /// A fast start and slow finish: t = 0.5 gives 0.875.
        /// </summary>
        private static double EaseOutCubic(double t) => 1 - Math.Pow(1 - t, 3);
    }
}
