/*
 * Converts the requested spacing from dp to whole pixels once, with system display metrics, and
 * keeps it in _spacingPx; 8 dp at density 2.75 gives 22 px.
 */
using Android.Util;

namespace EMM.AndroidDPC;

public partial class EmiLockActivity
{
    private sealed partial class SpacedLinearLayout
    {
        public SpacedLinearLayout(int spacingDp)
            : base(global::Android.App.Application.Context)
        {
            var px = TypedValue.ApplyDimension(ComplexUnitType.Dip, spacingDp, global::Android.Content.Res.Resources.System?.DisplayMetrics);
            _spacingPx = (int)MathF.Round(px);
        }
    }
}
