/*
 * Keeps the privacy blur flag shared by the calendar and the sticky notes, and raises
 * PrivacyModeChanged with the new flag only when it actually changes.
 */
using System;

namespace DesktopSmartCalendar.Services;

public sealed class PrivacyModeService : IPrivacyModeService
{
    public PrivacyModeService() { }

    public bool IsPrivacyBlurEnabled { get; private set; }

    public event EventHandler<bool>? PrivacyModeChanged;

    /// <summary>
    /// Setting the value it already has raises nothing.
    /// </summary>
    public void SetPrivacyBlur(bool enabled)
    {
        if (IsPrivacyBlurEnabled == enabled)
        {
            return;
        }

        IsPrivacyBlurEnabled = enabled;
        PrivacyModeChanged?.Invoke(this, enabled);
    }

    /// <summary>
    /// Returns the new flag.
    /// </summary>
    public bool TogglePrivacyBlur()
    {
        SetPrivacyBlur(!IsPrivacyBlurEnabled);
        return IsPrivacyBlurEnabled;
    }
}
