/*
 * Controls Windows services by three routes: WMI Win32_Service objects for start mode and property
 * reads, ServiceController for stopping and starting with status waits, and the sc tool in
 * StartService. Comma-separated lists, by default vss and swprv, are handled one name at a time
 * and report the first nonzero code. RestartVssWriterServices stops a fixed set of system services
 * and then each writer service, then starts them again in the same order, carrying on past
 * failures. Methods return 0 or true on success and log the errors they catch rather than rethrow
 * them.
 */
using Obrotro.Services.Deployment.Model.Logging;
using ElteRio.PowerShell;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using Obrotro.LogSourceModule;

namespace ElteRio.ServerOS
{
    public static class ServiceHandler
    {
        const string defaultDependencyServices = "vss,swprv";

        /// <summary>
        /// set the start mode of a service
        /// </summary>
        /// <returns>0 if successful, error code otherwise</returns>
        internal static uint SetServiceStartMode(string serviceName, string startMode)
        {
            // Binds to the Win32_Service instance named serviceName in the local machine's
            // root\cimv2 namespace and calls ChangeStartMode with startMode. The method's
            // ReturnValue is passed back, where 0 means success, and a null result is also counted
            // as 0. Only ManagementException is caught and mapped to DeploymentWmiResult.Error;
            // other exceptions reach the caller.
            string machine = System.Environment.MachineName;
            try
            {
                // Operating against the CIM_Service with start mode
                ManagementObject obj = new ManagementObject(
                                           @"\\" + machine + @"\root\cimv2",
                                           "Win32_Service.Name='" + serviceName + "'",
                                           null);

                ManagementBaseObject args = obj.GetMethodParameters("ChangeStartMode");
                args["StartMode"] = startMode;

                ManagementBaseObject result = obj.InvokeMethod("ChangeStartMode", args, null);
                uint retValue = 0;
                if (result != null)
                {
                    // ChangeStartMode's ReturnValue is a uint32, so unboxing it straight to uint
                    // works.
                    retValue = (uint)result.GetPropertyValue("ReturnValue");
                }

                return retValue;
            }
            catch (ManagementException ex)
            {
                Log.TraceException(ex);
                return (uint)DeploymentWmiResult.Error;
            }
        }

        public static string GetServiceProperty(string serviceName, string propertyName) => GetServiceProperty<string>(serviceName, propertyName);

        public static T GetServiceProperty<T>(string serviceName, string propertyName)
        {
            // Empty service or property names return default(T) without any WMI call.
            if (string.IsNullOrEmpty(serviceName)) return default(T);

            if (string.IsNullOrEmpty(propertyName)) return default(T);

            string machine = System.Environment.MachineName;

            try
            {
                // Operating against the CIM_Service with state
                ManagementObject obj = new ManagementObject(
                                           @"\\" + machine + @"\root\cimv2",
                                           "Win32_Service.Name='" + serviceName + "'",
                                           null);

                // The boxed WMI value is cast straight to T, so T must match the property's type
                // exactly, e.g. bool for Started and string for State. A mismatch, or a null value
                // cast to a value type, throws, and only ManagementException is caught here.
                var value = obj == null ? default(T) : (T)obj.GetPropertyValue(propertyName);
                DumpObjectProperties(obj);
                return value;
            }
            catch (ManagementException ex)
            {
                Log.TraceException(ex);
                return default(T);
            }
        }

        /// <summary>
        /// Logs each listed property only at verbose level 5 or above. Any exception while reading
        /// is swallowed, so this logging cannot change the caller's result.
        /// </summary>
        private static void DumpObjectProperties(ManagementObject mobj, string properties = "StartMode,State,Started")
        {
            if (mobj == null) return;
            if (Log.VerboseLevel < 5) return;
            try
            {
                var props = properties.Split(',');
                foreach (var item in props)
                {
                    Log.TraceMsg($"  {item}:[{mobj.GetPropertyValue(item)}]");
                }
            }
            catch (Exception)
            {
            }
        }

        internal static uint StartService(string svcName)
        {
            // An empty name returns 0 with no changes, as does a service whose Started property is
            // already true. Otherwise the start mode is set to Automatic and "sc start" is run,
            // and the sc result replaces the ChangeStartMode code.
            if (string.IsNullOrEmpty(svcName)) return 0;
            uint retval = (uint)DeploymentWmiResult.Error;

            var started = GetServiceProperty<bool>(svcName, "Started");
            if (started) return 0;
            retval = SetServiceStartMode(svcName, "Automatic");
            retval = RunManager.RunProcessSync("sc", "start " + svcName);
            started = GetServiceProperty<bool>(svcName, "Started");
            // The Started property is read again afterwards, so a service that is now running
            // returns 0 even if sc gave a nonzero code; otherwise the sc code is returned.
            return started ? 0 : retval;
        }

        /// <summary>
        /// Start predefined auxilary services 
        /// </summary>
        /// <returns>0 if successful, error code otherwise</returns>
        public static uint StartServices(string svcList = defaultDependencyServices)
        {
            // Names are split on commas but not trimmed, so "vss, swprv" passes " swprv" with its
            // leading space.
            if (string.IsNullOrEmpty(svcList)) return 0;
            uint retval = (uint)DeploymentWmiResult.Success;
            Log.TraceMsg("> starting dependent services: " + svcList);
            var svcArr = svcList.Split(',');
            foreach (var item in svcArr)
            {
                // The first failure is kept, so a later service that starts does not hide it.
                uint code = ServiceHandler.StartService(item);
                if (retval == (uint)DeploymentWmiResult.Success)
                    retval = code;
                // State is read only for the log line and does not affect the result.
                var state = GetServiceProperty(item, "State");
                Log.TraceMsg("service " + item + ":[" + state + "]");
            }
            // Example: for "vss,swprv" where vss returns 5 and swprv returns 0, retval becomes 5
            // on the first pass and stays 5.
            return retval;
        }

        /// <summary>
        /// Sets each listed service to Automatic without starting it, and reports the first failed
        /// ChangeStartMode result, or 0.
        /// </summary>
        public static uint EnableServices(string svcList = defaultDependencyServices)
        {
            // An empty list returns 0. SetServiceStartMode already maps its WMI errors to a code,
            // so this catch sees only other exceptions; one of them skips the remaining names and
            // replaces any earlier code with Error.
            if (string.IsNullOrEmpty(svcList)) return 0;
            uint retval = (uint)DeploymentWmiResult.Success;
            try
            {
                Log.TraceMsg("> enabling dependent services: " + svcList);
                var svcArr = svcList.Split(',');
                foreach (var item in svcArr)
                {
                    uint code = ServiceHandler.SetServiceStartMode(item, "Automatic");
                    if (retval == (uint)DeploymentWmiResult.Success)
                        retval = code;
                }
            }
            catch (Exception ex)
            {
                Log.TraceErr("could not enable all services: " + ex.Message);
                Log.TraceException(ex);
                retval = (uint)DeploymentWmiResult.Error;
            }
            return retval;
        }

        public static bool DoesServiceExist(string serviceName)
        {
            if (string.IsNullOrEmpty(serviceName)) return false;
            // Enumerates all services on each call and compares ServiceName exactly, so a name
            // that differs only in letter case is not found.
            return ServiceController.GetServices().Any(s => s.ServiceName == serviceName);
        }

        /// <summary>
        /// Stop the specified service
        /// </summary>
        public static bool CoreStopService(string serviceName)
        {
            // An empty name, or one DoesServiceExist does not find, counts as already stopped and
            // returns true. Because of the case-sensitive lookup, a case variant of a real service
            // name is also skipped.
            if (string.IsNullOrEmpty(serviceName) || !DoesServiceExist(serviceName)) return true;
            try
            {
                using (ServiceController service = new ServiceController(serviceName))
                {
                    if (service != null)
                    {
                        if (service.Status == ServiceControllerStatus.Stopped)
                            return true;

                        Log.TraceMsg("Stopping service: {0}", serviceName);
                        // WaitForStatus throws when the 30 seconds run out, and the catch then
                        // returns false. Refresh reloads the cached status before the final check.
                        service.Stop();
                        service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                        service.Refresh();
                        var state = service.Status;
                        if (state != ServiceControllerStatus.Stopped)
                        {
                            Log.TraceMsg("Service {0} didn't stop or time-out, state is {1}. Continuing", serviceName, state);
                            return false;
                        }
                        Log.TraceMsg("Service {0} successfully stopped.", serviceName);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.TraceMsg("Unable to stop service '{0}', ignoring. Exception message was: '{1}'", serviceName, ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Start the specified service
        /// </summary>
        public static bool CoreStartService(string serviceName)
        {
            // An empty name returns true. There is no existence check here, so an unknown name
            // throws when Status is read and the catch returns false.
            if (string.IsNullOrEmpty(serviceName)) return true;
            try
            {
                using (ServiceController service = new ServiceController(serviceName))
                {
                    // Start and Continue are only requested, not awaited, so true means the
                    // service is running, is starting, or was asked to start, not that it has
                    // reached Running.
                    switch (service.Status)
                    {
                        case ServiceControllerStatus.StartPending:
                        case ServiceControllerStatus.ContinuePending:
                            Log.TraceMsg("Service {0} is about to start", serviceName);
                            break;

                        case ServiceControllerStatus.Paused:
                            Log.TraceMsg("Service {0}: Continue", serviceName);
                            service.Continue();
                            break;

                        case ServiceControllerStatus.PausePending:
                            // A paused service must be continued, so a pending pause gets up to 15
                            // seconds to finish first; a timeout throws into the catch.
                            service.WaitForStatus(ServiceControllerStatus.Paused, TimeSpan.FromSeconds(15));
                            service.Refresh();
                            if (service.Status != ServiceControllerStatus.Paused)
                            {
                                Log.TraceErr("Service {0} start time-out, state is {1}", serviceName, service.Status);
                                return false;
                            }
                            Log.TraceMsg("Service {0}: Continue", serviceName);
                            service.Continue();
                            break;

                        case ServiceControllerStatus.Running:
                            Log.TraceMsg("Service {0} is running", serviceName);
                            break;

                        case ServiceControllerStatus.Stopped:
                            Log.TraceMsg("Starting service: {0}", serviceName);
                            service.Start();
                            break;

                        case ServiceControllerStatus.StopPending:
                            // A pending stop gets the same treatment: up to 15 seconds to reach
                            // Stopped before Start is issued.
                            service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15));
                            service.Refresh();
                            if (service.Status != ServiceControllerStatus.Stopped)
                            {
                                Log.TraceErr("Service {0} start time-out, state is {1}", serviceName, service.Status);
                                return false;
                            }
                            Log.TraceMsg("Starting service: {0}", serviceName);
                            service.Start();
                            break;

                        // Every defined ServiceControllerStatus value has a case above, so only an
                        // undefined value reaches this branch.
                        default:
                            Log.TraceErr("Invalid service state: {0}, {1}", serviceName, service.Status);
                            return false;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.TraceErr("Unable to start service '{0}', ignoring. Exception message was: '{1}'", serviceName, ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Cleanly restart all failed vss writers in unstable state
        /// </summary>
        public static bool RestartVssWriterServices(Dictionary<string, string> listOfBadVssWriters)
        {
            // Each dictionary value is used as a service name, and the keys are not read. An empty
            // dictionary returns true without touching any service; a null one throws here.
            if (listOfBadVssWriters.Count == 0) return true;
            // A failure is kept and the rest still run, so no service is left stopped.
            bool restarted = true;

            // EventSystem, CryptSvc, Winmgmt and VSS are stopped before the writer services and
            // then started first, in the same order. A service that is already stopped or running
            // passes both steps, so duplicate values in the dictionary do no harm.
            if (!ServiceHandler.CoreStopService("EventSystem"))
                restarted = false;

            if (!ServiceHandler.CoreStopService("CryptSvc"))
                restarted = false;

            if (!ServiceHandler.CoreStopService("Winmgmt"))
                restarted = false;

            if (!ServiceHandler.CoreStopService("VSS"))
                restarted = false;

            foreach (var writer in listOfBadVssWriters)
            {
                if (!ServiceHandler.CoreStopService(writer.Value))
                {
                    restarted = false;
                }
            }

            if (!ServiceHandler.CoreStartService("EventSystem"))
                restarted = false;

            if (!ServiceHandler.CoreStartService("CryptSvc"))
                restarted = false;

            if (!ServiceHandler.CoreStartService("Winmgmt"))
                restarted = false;

            if (!ServiceHandler.CoreStartService("VSS"))
                restarted = false;

            foreach (var writer in listOfBadVssWriters)
            {
                if (!ServiceHandler.CoreStartService(writer.Value))
                {
                    restarted = false;
                }
            }

            return restarted;
        }
    }
}
