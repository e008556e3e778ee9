/*
 * The add-in's start class, named in Qualeza.RevitAddin.addin: Revit creates it at start-up, and it
 * registers the open-with import (OpenRun) and the unattended import (AutoRun).
 */
using Autodesk.Revit.UI;

namespace Qualeza.RevitAddin
{
    /// <summary>Điểm vào của add-in: đăng ký nhập khi mở file và nhập tự động.</summary>
    public sealed class App : IExternalApplication
    {
        public Result OnStartup(UIControlledApplication app)
        {
            OpenRun.Register(app);
            AutoRun.Register(app);
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication app) => Result.Succeeded;
    }
}
