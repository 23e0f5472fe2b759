/*
 * Watches USB attach and detach events through WMI. Two event watchers poll root\CIMV2 for the
 * creation and deletion of Win32_USBControllerDevice instances and call the caller's handlers.
 * AddUSBEventWatcher and RemoveUSBEventWatcher share the two watcher fields.
 * WhoUSBControllerDevice turns one event into the identifiers of the controller and device pair.
 */
using System;
using System.Management;
using BRIVEVEL.Utility.Library;

namespace BRIVEVEL.Utility.WinForm.Library
{
    /// <summary>
    /// Win32_USBControllerDevice 的一对设备标识
    /// </summary>
    public struct USBControllerDevice
    {
        public string Antecedent;

        public string Dependent;
    }

    /// <summary>
    /// USB插拔监控(WMI)
    /// </summary>
    public class USBWatcher
    {
        private ManagementEventWatcher insertWatcher;

        private ManagementEventWatcher removeWatcher;

        /// <summary>
        /// 添加USB插入和拔出的事件监视；WMI不可用时记录日志并返回
        /// </summary>
        public void AddUSBEventWatcher(EventArrivedEventHandler usbInsertHandler, EventArrivedEventHandler usbRemoveHandler, TimeSpan withinInterval)
        {
            try
            {
                var scope = new ManagementScope("root\\CIMV2");
                // EnablePrivileges lets the WMI calls use privileges that the process holds but
                // has not enabled.
                scope.Options.EnablePrivileges = true;
                insertWatcher = Watch(scope, "__InstanceCreationEvent", usbInsertHandler, withinInterval);
                // If the deletion watcher fails after the creation watcher has started, the catch
                // stops both, so no half-started state remains.
                removeWatcher = Watch(scope, "__InstanceDeletionEvent", usbRemoveHandler, withinInterval);
            }
            catch (Exception ex)
            {
                RemoveUSBEventWatcher();
                Log.WriteLog("USB监控启动失败:" + ex.Message);
            }
        }

        private static ManagementEventWatcher Watch(ManagementScope scope, string eventClass, EventArrivedEventHandler handler, TimeSpan withinInterval)
        {
            // withinInterval becomes the WITHIN polling interval, so an event can arrive up to
            // that long after the device changed.
            var query = new WqlEventQuery(eventClass, withinInterval, "TargetInstance isa 'Win32_USBControllerDevice'");
            var watcher = new ManagementEventWatcher(scope, query);
            // The handler is invoked on a WMI thread, not on the thread that called
            // AddUSBEventWatcher.
            watcher.EventArrived += handler;
            watcher.Start();
            return watcher;
        }

        /// <summary>
        /// 移去USB事件监视
        /// </summary>
        public void RemoveUSBEventWatcher()
        {
            foreach (var watcher in new[] { insertWatcher, removeWatcher })
            {
                try
                {
                    // Each watcher is stopped in its own try, so a failure on the first still lets
                    // the second stop; clearing the fields afterwards makes repeated calls
                    // harmless.
                    if (watcher != null)
                    {
                        watcher.Stop();
                        watcher.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteLog("USB监控停止失败:" + ex.Message);
                }
            }
            insertWatcher = null;
            removeWatcher = null;
        }

        /// <summary>
        /// 定位发生插拔的USB设备
        /// </summary>
        public static USBControllerDevice[] WhoUSBControllerDevice(EventArrivedEventArgs e)
        {
            var mbo = e.NewEvent["TargetInstance"] as ManagementBaseObject;
            // An event whose target is not a Win32_USBControllerDevice gives an empty array rather
            // than null.
            if (mbo == null || mbo.ClassPath.ClassName != "Win32_USBControllerDevice")
            {
                return new USBControllerDevice[0];
            }
            return new[]
            {
                new USBControllerDevice
                {
                    // Quotes are removed and the text between the first and second '=' is kept: a
                    // reference ending DeviceID="ABC" gives ABC, and a value that itself contains
                    // '=' is cut at that sign.
                    Antecedent = (mbo["Antecedent"] as string).Replace("\"", string.Empty).Split('=')[1],
                    Dependent = (mbo["Dependent"] as string).Replace("\"", string.Empty).Split('=')[1]
                }
            };
        }
    }
}
