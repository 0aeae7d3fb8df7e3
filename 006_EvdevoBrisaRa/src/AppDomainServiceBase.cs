/*
 * Runs a service's work inside a child app domain created by a derived class, and can start that
 * work with a delegate run inside the domain. On stop it disposes the root object and unloads its
 * domain. A missing or unloaded domain makes the restart check return true, so the timer in the
 * base class rebuilds it.
 */
using System;
using System.ServiceProcess;

namespace Evdevo.BrisaRa
{
    public abstract class AppDomainServiceBase : ServiceBaseEx
    {
        protected AppDomainServiceBase(string serviceName, object instance, string basePath, CrossAppDomainDelegate kickStartProc)
            : base(serviceName, instance)
        {
            BasePath = basePath.AssertArgumentNonNull();
            this.kickStartProc = kickStartProc;
        }

        AppDomainRoot appDomainRoot;
        CrossAppDomainDelegate kickStartProc;

        protected abstract AppDomainRoot CreateAppDomainRoot();

        protected string BasePath { get; set; }

        protected override void StartServiceInternal()
        {
            appDomainRoot = CreateAppDomainRoot();

            if (kickStartProc != null)
                ((Proc)(() =>
                {
                    AppDomain appDomain = appDomainRoot.GetAppDomain();
                    // The delegate runs inside the child domain, not in this one.
                    appDomain.DoCallBack(kickStartProc);
                })).Try();
        }

        protected override void StopServiceInternal()
        {
            if (appDomainRoot != null)
                try
                {
                    AppDomain appDomain = appDomainRoot.GetAppDomain();
                    appDomainRoot.DisposeQuietly();
                    // The domain is read before disposing, so the root is released first and its
                    // domain is unloaded after.
                    AppDomain.Unload(appDomain);
                }
                catch (Exception ex)
                {
                    Toolkit.Instance.TraceHandledException(ex);
                }
                finally
                {
                    // The field is cleared even on failure, and the restart check then treats that
                    // as a dead domain.
                    appDomainRoot = null;
                }
        }

        protected override bool CheckNeedsRestart(DateTime since)
        {
            // check needs restart

            if (base.CheckNeedsRestart(since))
                return true;

            // app domain lives?

            try
            {
                if (appDomainRoot != null)
                    appDomainRoot.Ping();
            }
            catch (AppDomainUnloadedException)
            {
                appDomainRoot = null;
            }

            return appDomainRoot == null;
        }
    }
}
