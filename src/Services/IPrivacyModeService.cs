/*
 * Holds the on/off privacy blur flag that callers set or toggle, and PrivacyModeChanged carries
 * the flag.
 */
using System;

namespace DesktopSmartCalendar.Services;

public interface IPrivacyModeService
{
    bool IsPrivacyBlurEnabled { get; }

    event EventHandler<bool>? PrivacyModeChanged;

    void SetPrivacyBlur(bool enabled);
    bool TogglePrivacyBlur();
}
