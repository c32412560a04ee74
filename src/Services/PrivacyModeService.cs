using System;

namespace DesktopSmartCalendar.Services;

// PLACEHOLDER: to be replaced by the real implementation.
public sealed class PrivacyModeService : IPrivacyModeService
{
    public PrivacyModeService() { }

    public bool IsPrivacyBlurEnabled => throw new NotImplementedException();
    public event EventHandler<bool>? PrivacyModeChanged;
    public void SetPrivacyBlur(bool enabled) => throw new NotImplementedException();
    public bool TogglePrivacyBlur() => throw new NotImplementedException();
}
