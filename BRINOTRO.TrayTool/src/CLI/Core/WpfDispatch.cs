/*
 * Runs a delegate on the WPF UI thread for callers that may be on any thread. When there is no
 * Application, or the caller is already on the UI thread, the delegate runs inline. Otherwise it
 * is queued on the dispatcher unless shutdown has started, in which case
 * DispatcherUnavailableException is thrown before anything is queued.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

namespace BRINOTRO.TrayTool.CLI.Core
{
    /// <summary>
    /// WPF Dispatcher 安全调用包装器。
    /// 调用方可能在后台线程（IPC / MCP / CLI 线程），需跳转到 UI 线程调用 WPF 控件。
    /// 用 CheckAccess() 判断：在 UI 线程直接调，否则跳转 Dispatcher；关闭中则抛 DispatcherUnavailableException。
    /// </summary>
    public static class WpfDispatch
    {
        public static async Task<T> InvokeAsync<T>(Func<T> func)
        {
            var app = Application.Current;
            // A null Application.Current means no WPF application, so the delegate simply runs on
            // the caller's thread.
            if (app is null || app.Dispatcher.CheckAccess())
                return func();
            if (app.Dispatcher.HasShutdownStarted)
                throw new DispatcherUnavailableException("UI 线程正在关闭，命令无法执行");
            // ConfigureAwait(false) resumes off the UI thread once the queued delegate returns.
            return await app.Dispatcher.InvokeAsync(func).Task.ConfigureAwait(false);
        }

        public static async Task InvokeAsync(Action action)
        {
            var app = Application.Current;
            if (app is null || app.Dispatcher.CheckAccess())
            {
                action();
                return;
            }
            if (app.Dispatcher.HasShutdownStarted)
                throw new DispatcherUnavailableException("UI 线程正在关闭，命令无法执行");
            await app.Dispatcher.InvokeAsync(action).Task.ConfigureAwait(false);
        }

        /// <summary>在 UI 线程上运行 async Task，并等待其完成。</summary>
        public static async Task InvokeTaskAsync(Func<Task> asyncAction)
        {
            var app = Application.Current;
            if (app is null || app.Dispatcher.CheckAccess())
            {
                await asyncAction().ConfigureAwait(false);
                return;
            }
            if (app.Dispatcher.HasShutdownStarted)
                throw new DispatcherUnavailableException("UI 线程正在关闭，命令无法执行");
            // The dispatcher returns the Task that the UI thread started, and the second await
            // waits for the async work itself to finish.
            var t = await app.Dispatcher.InvokeAsync(asyncAction).Task.ConfigureAwait(false);
            await t.ConfigureAwait(false);
        }
    }
}
