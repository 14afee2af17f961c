/*
 * Toast activator exposed to COM that passes the clicked notification's argument string to
 * App.OnToastActivated and ignores user input and the app model id.
 */
using Microsoft.Toolkit.Uwp.Notifications;
using System.Runtime.InteropServices;

namespace CalendarApp.Services;

[ComVisible(true)]
[ClassInterface(ClassInterfaceType.None)]
[Guid("6B04D2B8-6859-4E8E-B3D5-695A2DB01F68")]
public sealed class ToastActivator : NotificationActivator
{
    public override void OnActivated(string arguments, NotificationUserInput userInput, string appUserModelId)
    {
        App.OnToastActivated(arguments);
    }
}
