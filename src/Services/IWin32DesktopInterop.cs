/*
 * Low-level window calls that find the desktop host window, parent a window into it or out again,
 * set the tool-window style and push a window to the bottom of the z-order.
 */
using System;

namespace DesktopSmartCalendar.Services;

public interface IWin32DesktopInterop
{
    DesktopHostDiscoveryResult DiscoverDesktopHost();
    bool AttachWindowToDesktopHost(IntPtr windowHandle, IntPtr desktopHostHandle);
    bool DetachWindowFromDesktopHost(IntPtr windowHandle);
    void SetToolWindowStyle(IntPtr windowHandle, bool enableToolWindow);
    void SendWindowToBottom(IntPtr windowHandle);
    bool IsWindowHandleValid(IntPtr handle);
}
