/*
 * Holds four command type names as constant strings, two of them consent requests for the camera
 * and the screen.
 */
namespace EMM.Shared.Models.Protect;

public static class ProtectCommandTypes
{
    public const string RingAlert = "RingAlert";
    public const string VisibleReminder = "VisibleReminder";
    public const string CameraConsentRequest = "CameraConsentRequest";
    public const string ScreenConsentRequest = "ScreenConsentRequest";
}
