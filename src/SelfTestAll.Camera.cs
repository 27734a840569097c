// STAND-IN (self-test only): a camera for the tray sweep, a flat grey picture in place of a device.
namespace Clip;

public static partial class SelfTestAll
{
    private sealed partial class RunState
    {
        /// <summary>Stands in for a camera during the tray sweep: a flat grey 160×90 picture.</summary>
        private sealed class CameraStandIn
        {
            internal RunState sweep;
            internal byte[] grey;

            internal (int W, int H, byte[] Bgra) Frame() => (160, 90, grey);
        }

        /// <summary>Watches one tray entry for a new step bar.</summary>
        private sealed class StepWatch
        {
            internal CameraStandIn camera;
            internal StepBar? prevBar;

            /// <summary>The step bar, once one other than the bar before the click is up; else null.</summary>
            internal object? BarChanged() =>
                camera.sweep.svc.CurrentStepBar is { } bar && bar != prevBar ? bar : null;
        }
    }
}
