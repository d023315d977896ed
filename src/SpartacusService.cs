/*
 * Installs, inspects and removes a Windows service named "Spartacus" that runs Spartacus.exe, by
 * calling the Service Control Manager through NativeMethods. Each public method opens the manager
 * with full access and then opens the service by name; an invalid service handle is read as "not
 * installed". InstallService registers an auto-start, own-process service whose command line
 * carries a "Port=N" argument, where N is the first TCP port from 8080 upward with no active
 * listener. GetAppPort later reads that argument back from the registered command line.
 * UninstallServiceAsync stops the service, polls until it reports stopped or a timeout passes,
 * kills the leftover process, then deletes the service.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Spartacus.Utility
{
    /// <summary>
    /// 系统服务 Spartacus 的辅助工具。
    /// </summary>
    public static partial class SpartacusService
    {
        /// <summary>
        /// Full access rights are requested for both the manager and the service, so these calls
        /// can fail without sufficient rights; a failure to open the manager always surfaces as
        /// Win32Exception.
        /// </summary>
        private const int SC_MANAGER_ALL_ACCESS = 0xF003F;
        private const int SERVICE_ALL_ACCESS = 0xF01FF;
        /// <summary>
        /// Control code sent through ControlService by StopService inside UninstallServiceAsync.
        /// </summary>
        private const int SERVICE_CONTROL_STOP = 1;

        /// <summary>
        /// 获取应用的版本号。
        /// </summary>
        public static string GetAppVersion()
        {
            // Fallback returned when the executable is absent or carries no product version.
            const string notFound = "1.0.0";
            // A relative name, so File.Exists and GetVersionInfo resolve it against the current
            // working directory.
            const string fileName = "Spartacus.exe";
            if (!File.Exists(fileName))
            {
                return notFound;
            }

            string versionString = FileVersionInfo.GetVersionInfo(fileName).ProductVersion;
            if (versionString == null)
            {
                return notFound;
            }

            // Drops any build metadata after '+', e.g. "2.1.0+build.5" becomes "2.1.0"; a version
            // without '+' is returned unchanged.
            int plusIndex = versionString.IndexOf('+');
            if (plusIndex >= 0)
            {
                return versionString.Substring(0, plusIndex);
            }

            return versionString;
        }

        /// <summary>
        /// 获取应用的监听端口。
        /// </summary>
        public static int GetAppPort()
        {
            const int defaultPort = 8080;
            const string serviceName = "Spartacus";
            const string argPortPrefix = "Port=";

            // Unlike a missing service, which falls back to the default port, a manager that
            // cannot be opened throws.
            using (var scManagerHandle = NativeMethods.OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS))
            {
                if (scManagerHandle.IsInvalid)
                {
                    throw new Win32Exception();
                }

                using (var serviceHandle = NativeMethods.OpenService(scManagerHandle, serviceName, SERVICE_ALL_ACCESS))
                {
                    if (serviceHandle.IsInvalid)
                    {
                        return defaultPort;
                    }

                    // The binary path is the full command line as registered by InstallService:
                    // the quoted executable path followed by the arguments.
                    string image = GetServiceImagePath(serviceHandle);
                    if (string.IsNullOrEmpty(image))
                    {
                        return defaultPort;
                    }

                    // Tokens are split on single spaces and matched case-sensitively, e.g.
                    // "\"...\\Spartacus.exe\" Port=8081" yields "Port=8081" and then 8081; a
                    // missing token or non-numeric value yields 8080.
                    string portArg = image.Split(' ').FirstOrDefault(text => text.StartsWith(argPortPrefix));
                    if (portArg != null && int.TryParse(portArg.Substring(argPortPrefix.Length), out int port))
                    {
                        return port;
                    }

                    return defaultPort;
                }
            }
        }

        /// <summary>
        /// 安装应用为系统服务。
        /// </summary>
        /// <returns>
        /// 如果系统服务已经处于运行状态则返回 <c>false</c>。
        /// </returns>
        public static bool InstallService()
        {
            const string serviceName = "Spartacus";
            const int defaultPort = 8080;
            const string argPortTemplate = "Port={0}";

            const string fileName = "Spartacus.exe";
            // Checked before touching the manager so a missing executable is never registered as a
            // service.
            if (!File.Exists(fileName))
            {
                throw new FileNotFoundException("找不到文件Spartacus.exe");
            }

            using (var scManagerHandle = NativeMethods.OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS))
            {
                if (scManagerHandle.IsInvalid)
                {
                    throw new Win32Exception();
                }

                using (var serviceHandle = NativeMethods.OpenService(scManagerHandle, serviceName, SERVICE_ALL_ACCESS))
                {
                    // Any failure to open the service is treated as "not installed" and leads to
                    // creating one.
                    if (serviceHandle.IsInvalid)
                    {
                        // Resolved to an absolute path so the registered command line does not
                        // depend on the installer's working directory.
                        string image = Path.GetFullPath(fileName);
                        // The port is chosen once, at install time; if 8080 and 8081 already have
                        // listeners, the argument becomes "Port=8082".
                        string parameters = string.Format(argPortTemplate, FindUnusedTcpPortNumber(defaultPort));
                        using (var openedServiceHandle = CreateService(scManagerHandle, serviceName, image, parameters))
                        {
                           // A freshly created service is stopped, so this normally starts it and
                           // returns true.
                           return StartService(openedServiceHandle);
                        }
                    }

                    // An existing service is started only if it is not already running or
                    // starting; otherwise false.
                    return StartService(serviceHandle);

                }
            }

            // The executable path is quoted so a path with spaces stays one token; the service is
            // registered as its own process, started automatically, with normal error control; a
            // failed creation throws.
            static unsafe SafeHandle CreateService(SafeHandle scManagerHandle, string serviceName, string image, string parameters)
            {
                var serviceHandle = NativeMethods.CreateService(scManagerHandle, serviceName, null, SERVICE_ALL_ACCESS, CONFIG_SERVICE_TYPE.SERVICE_WIN32_OWN_PROCESS, CONFIG_START_TYPE.SERVICE_AUTO_START, CONFIG_ERROR_CONTROL.SERVICE_ERROR_NORMAL, $"\"{image}\" {parameters}", null, null, null, null, null);
                if (serviceHandle.IsInvalid)
                {
                    throw new Win32Exception();
                }

                return serviceHandle;
            }

            static bool StartService(SafeHandle serviceHandle)
            {
                NativeMethods.SERVICE_STATUS status;
                if (!NativeMethods.QueryServiceStatus(serviceHandle, out status))
                {
                    throw new Win32Exception();
                }

                // Start-pending counts as running, so StartService is not called on a service that
                // is already starting.
                if (status.dwCurrentState == SERVICE_STATUS_STATE.SERVICE_RUNNING || status.dwCurrentState == SERVICE_STATUS_STATE.SERVICE_START_PENDING)
                {
                    return false;
                }

                if (!NativeMethods.StartService(serviceHandle, 0, null))
                {
                    throw new Win32Exception();
                }

                return true;
            }
        }

        /// <summary>
        /// 判断应用服务是否正在运行。
        /// </summary>
        public static bool IsRunning()
        {
            const string serviceName = "Spartacus";

            using (var scManagerHandle = NativeMethods.OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS))
            {
                if (scManagerHandle.IsInvalid)
                {
                    throw new Win32Exception();
                }

                using (var serviceHandle = NativeMethods.OpenService(scManagerHandle, serviceName, SERVICE_ALL_ACCESS))
                {
                    if (serviceHandle.IsInvalid)
                    {
                        return false; // 没有安装
                    }

                    NativeMethods.SERVICE_STATUS status;
                    if (!NativeMethods.QueryServiceStatus(serviceHandle, out status))
                    {
                        throw new Win32Exception();
                    }

                    // Same rule as InstallService: running or start-pending both count as running.
                    return status.dwCurrentState == SERVICE_STATUS_STATE.SERVICE_RUNNING || status.dwCurrentState == SERVICE_STATUS_STATE.SERVICE_START_PENDING;

                }
            }
        }

        /// <summary>
        /// 获取服务的命令行。
        /// </summary>
        private static unsafe string? GetServiceImagePath(SafeHandle serviceHandle)
        {
            // The first call only learns the size of the configuration; the second fills a buffer
            // of that size.
            NativeMethods.QueryServiceConfig(serviceHandle, null, 0, out uint bytesNeeded);
            // bytesNeeded comes from the first call, whose own result is not checked because its
            // only purpose is to report the size.
            byte[] buffer = new byte[bytesNeeded];
            fixed (byte* config = buffer)
            {
                if (!NativeMethods.QueryServiceConfig(serviceHandle, config, bytesNeeded, out bytesNeeded))
                {
                    throw new Win32Exception();
                }

                // lpBinaryPathName points into the pinned buffer, so the string is read before the
                // fixed block ends.
                return Marshal.PtrToStringAuto(((NativeMethods.QUERY_SERVICE_CONFIG*)config)->lpBinaryPathName);
            }
        }

        /// <summary>
        /// 查找一个未被使用的 TCP 端口号。
        /// </summary>
        /// <param name="defaultPort">默认的 TCP 端口号。</param>
        /// <returns>未被使用的 TCP 端口号。</returns>
        private static int FindUnusedTcpPortNumber(int defaultPort)
        {
            var portSet = new HashSet<int>();

            // Only active TCP listeners are collected; a port free now can still be taken before
            // the service binds it.
            var endPoints = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();
            foreach (var endPoint in endPoints)
            {
                portSet.Add(endPoint.Port);
            }

            // The upper bound is exclusive, so port 65535 itself is never returned; if every tried
            // port has a listener, a SocketException is thrown.
            for (int port = defaultPort; port < IPEndPoint.MaxPort; port++)
            {
                if (!portSet.Contains(port))
                    return port;
            }

            // 找不到，抛出异常
            throw new SocketException((int)SocketError.TooManyOpenSockets);
        }


        /// <summary>
        /// 卸载服务。
        /// </summary>
        /// <param name="millisecondsTimeout">等待的毫秒数，默认为5000。</param>
        public static async Task UninstallServiceAsync(int millisecondsTimeout = 5000)
        {
            const string serviceName = "Spartacus";

            using (var scManagerHandle = NativeMethods.OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS))
            {
                if (scManagerHandle.IsInvalid)
                {
                    throw new Win32Exception();
                }

                using (var serviceHandle = NativeMethods.OpenService(scManagerHandle, serviceName, SERVICE_ALL_ACCESS))
                {
                    // When the service does not exist the method completes without doing anything.
                    if (!serviceHandle.IsInvalid)
                    {
                        Process? process = null;
                        // The process id is taken before stopping, since a stopped service no
                        // longer reports one.
                        if (GetProcessId(serviceHandle, out int pid))
                        {
                            process = Process.GetProcessById(pid);
                        }

                        // Sends a stop only when the service is neither stopped nor already
                        // stopping.
                        StopService(serviceHandle);


                        TimeSpan timeout = TimeSpan.FromMilliseconds(millisecondsTimeout);
                        // The result is ignored: reaching the timeout does not abort the
                        // uninstall, it only leads to killing the process.
                        await WaitForStatusAsync(serviceHandle, SERVICE_STATUS_STATE.SERVICE_STOPPED, timeout);
                        // Covers a service process still alive after the wait, for example one
                        // that did not honour the stop request.
                        if (process != null && !process.HasExited)
                        {
                            process.Kill();
                        }

                        process?.Dispose();

                        // Deletion fails with Win32Exception; the manager removes the entry once
                        // open handles to it are closed.
                        if (NativeMethods.DeleteService(serviceHandle) == false)
                        {
                            throw new Win32Exception();
                        }
                    }

                    
                }
            }

            static void StopService(SafeHandle serviceHandle)
            {
                NativeMethods.SERVICE_STATUS status;
                if (!NativeMethods.QueryServiceStatus(serviceHandle, out status))
                {
                    throw new Win32Exception();
                }

                if (status.dwCurrentState != SERVICE_STATUS_STATE.SERVICE_STOPPED)
                {
                    // A stop request is skipped while a stop is pending, so no second stop control
                    // is sent.
                    if (status.dwCurrentState != SERVICE_STATUS_STATE.SERVICE_STOP_PENDING)
                    {
                        if (!NativeMethods.ControlService(serviceHandle, SERVICE_CONTROL_STOP, out _))
                        {
                            throw new Win32Exception();
                        }
                    }
                }
            }

            static unsafe bool GetProcessId(SafeHandle serviceHandle, out int pid)
            {
                pid = 0;
                if (serviceHandle.IsInvalid)
                {
                    return false;
                }

                NativeMethods.SERVICE_STATUS_PROCESS status = default;
                // SC_STATUS_PROCESS_INFO fills a SERVICE_STATUS_PROCESS structure; a failed query
                // returns false with pid left at 0.
                if (!NativeMethods.QueryServiceStatusEx(serviceHandle, SERVICE_STATUS_QUERY.SC_STATUS_PROCESS_INFO, (byte*)&status, (uint)sizeof(NativeMethods.SERVICE_STATUS_PROCESS), out _))
                {
                    return false;
                }

                // dwProcessId is unsigned and is reinterpreted bit for bit; a value of 0 means no
                // process, so the method returns false.
                pid = unchecked((int)status.dwProcessId);

                return pid > 0;
            }


            static async Task<bool> WaitForStatusAsync(SafeHandle serviceHandle, SERVICE_STATUS_STATE state, TimeSpan timeout)
            {
                // Polls every 100 ms until the state matches or the time runs out; with the
                // default 5000 ms that is about 50 checks, then false. A failed status query
                // throws instead of retrying.
                var watch = Stopwatch.StartNew();
                var pollInterval = TimeSpan.FromMilliseconds(100);
                while (watch.Elapsed < timeout)
                {
                    if (!NativeMethods.QueryServiceStatus(serviceHandle, out var status))
                    {
                        throw new Win32Exception();
                    }

                    if (status.dwCurrentState == state)
                    {
                        return true;
                    }

                    await Task.Delay(pollInterval);
                }

                return false;
            }
        }
    }

}
