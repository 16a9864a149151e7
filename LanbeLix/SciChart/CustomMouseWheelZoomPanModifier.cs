/*
 * Changes mouse-wheel zoom for a single event based on the held key, then restores the configured
 * direction. With Ctrl, zoom narrows to X unless the modifier is set to Y only. With Shift, zoom
 * narrows to Y unless it is set to X only. The modifier key is cleared before the base zoom runs.
 */
using System;
using SciChart.Charting;
using SciChart.Charting.ChartModifiers;
using SciChart.Core.Utility.Mouse;

namespace LanbeLix.SciChart
{
    public class CustomMouseWheelZoomPanModifier : MouseWheelZoomModifier
    {
        public override void OnModifierMouseWheel(ModifierMouseArgs e)
        {
            // Saved so the temporary Ctrl/Shift direction is undone once the base zoom has run.
            XyDirection originalDirection = XyDirection;
            switch (e.Modifier)
            {
                case MouseModifier.Ctrl:
                    // Any direction other than Y-only becomes X-only, so a Y-only modifier ignores
                    // Ctrl and still zooms Y.
                    if (XyDirection != XyDirection.YDirection)
                    {
                        XyDirection = XyDirection.XDirection;
                    }
                    //This line fixes an issue with regular mouse wheel on x direction.
                    e.Modifier = MouseModifier.None;
                    break;
                case MouseModifier.Shift:
                    // Any direction other than X-only becomes Y-only, so an X-only modifier
                    // ignores Shift and still zooms X.
                    if (XyDirection != XyDirection.XDirection)
                    {
                        XyDirection = XyDirection.YDirection;
                    }
                    //This line fixes an issue with regular mouse wheel on y direction.
                    e.Modifier = MouseModifier.None;
                    break;
            }

            try
            {
                base.OnModifierMouseWheel(e);
            }
            catch (InvalidOperationException exc)
            {
                // Only an InvalidOperationException whose message mentions the "min" argument is
                // swallowed, so that wheel event simply causes no zoom. Any other exception
                // propagates.
                if (!exc.Message.Contains("The argument \"min\""))
                {
                    throw;
                }
            }

            XyDirection = originalDirection;
        }
    }
}
