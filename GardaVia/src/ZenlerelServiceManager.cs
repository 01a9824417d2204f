/*
 * Starts, stops and restarts Windows services, either as ordinary services through
 * ServiceController or as Microsoft failover cluster resources through WMI, depending on the
 * ClusteringType fixed in the constructor. Each public method switches on that type and delegates
 * to private helpers, and a restart is a stop followed by a start. Ordinary services are acted on
 * only from a Stopped or Running state and are waited on for up to one minute. Timeouts and other
 * states are logged and reported as false. Status queries work only for ordinary services.
 */
using System;
using System.Management;
using System.Reflection;
using System.ServiceProcess;
using log4net;
using GardaVia.Configuration;

namespace GardaVia
{
    public class ZenlerelServiceManager
    {
        static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Set once in the constructor; every public method dispatches on it.
        /// </summary>
        private ClusteringType _clusterType;
        public ZenlerelServiceManager(ClusteringType clusterType)
        {
            _clusterType = clusterType;
        }

        /// <summary>
        /// Stop then start, with &amp;&amp; skipping the start when the stop returns false. An
        /// unrecognised cluster type returns false here, whereas StartService and StopService throw
        /// NotImplementedException.
        /// </summary>
        public bool RestartService(string svcName)
        {
            switch(_clusterType)
            {
                case ClusteringType.None:
                    return  StopNonClusteredService(svcName)
                            && StartNonClusteredService(svcName)
                            ;
                case ClusteringType.Microsoft:
                    return StopMsClusteredService(svcName)
                            && StartMsClusteredService(svcName)
                            ;
                default:
                    return false;
            }
        }

        public bool StartService(string svcName)
        {
            switch(_clusterType)
            {
                case ClusteringType.None:
                    return  StartNonClusteredService(svcName);
                case ClusteringType.Microsoft:
                    return StartMsClusteredService(svcName)
                            ;
                default:
                    throw new System.NotImplementedException("Method not implemented for cluster type " + _clusterType.ToString());
            }
        }

        public bool StopService(string svcName)
        {
            switch(_clusterType)
            {
                case ClusteringType.None:
                    return  StopNonClusteredService(svcName)
                            ;
                case ClusteringType.Microsoft:
                    return StopMsClusteredService(svcName)
                            ;
                default:
                    throw new System.NotImplementedException("Method not implemented for cluster type " + _clusterType.ToString());
            }
        }

        /// <summary>
        /// Acts only on a Stopped service, which is started and awaited for up to one minute. An
        /// already Running service returns true without action, and any other status, such as
        /// StartPending or Paused, is logged and returns false.
        /// </summary>
        private bool StartNonClusteredService(string svcName)
        {
            // Stays true unless a timeout or an unexpected status clears it; the Running case
            // returns directly.
            bool success = true;
            ServiceController svc = new ServiceController(svcName);
            
            if (svc == null)
                {
                    log.Error("Service configured for control does not exist. Service Name: [" + svcName + "].");
                    return false;
                }
                switch (svc.Status)
                {
                    case ServiceControllerStatus.Stopped:
                        {
                            try
                            {
                                log.Info(svc.ServiceName + " is stopped. Starting...");
                                
                                svc.Start();
                                // WaitForStatus throws System.ServiceProcess.TimeoutException when
                                // the minute passes. The catch spells out the namespace because
                                // System also has a TimeoutException, and the two are unrelated
                                // types.
                                svc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(1));
                                
                                log.Info(svc.ServiceName + " started successfully.");
                            }
                            catch(System.ServiceProcess.TimeoutException)
                            {
                                log.Error("Service " + svc.ServiceName + " failed to start within timeout. Service will not be restarted.");
                                success = false;
                            }
                        }
                        break;
                    case ServiceControllerStatus.Running:
                        {
                            return true;
                        }
                    default:
                        {
                            log.Info(svc.ServiceName + " is in unknown state. Service will not be restarted.");
                            success = false;
                        }
                        break;
                }

            return success;
        }

        /// <summary>
        /// Mirrors the start logic. Stopped returns true at once, Running is stopped and awaited
        /// for up to one minute, and any other status returns false. So a restart of a service that
        /// is, say, StopPending or Paused ends at this step.
        /// </summary>
        private bool StopNonClusteredService(string svcName)
        {
            bool success = true;
            ServiceController svc = new ServiceController(svcName);
            
                if (svc == null)
                {
                    log.Error("Service configured for control does not exist. Service Name: [" + svcName + "].");
                    return false;
                }
                switch (svc.Status)
                {
                    case ServiceControllerStatus.Stopped:
                        {
                            return true;
                        }
                    case ServiceControllerStatus.Running:
                        {
                            try
                            {
                                log.Info(svc.ServiceName + " is running. Restarting...");
                                
                                svc.Stop();
                                svc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(1));
                                
                                log.Info(svc.ServiceName + " stopped successfully.");
                            }
                            catch (System.ServiceProcess.TimeoutException)
                            {
                                log.Error("Service " + svc.ServiceName + " failed to stop within timeout. Service will not be restarted.");
                                success = false;
                            }
                        }
                        break;
                    default:
                        {
                            log.Info(svc.ServiceName + " is in unknown state. Service will not be restarted.");
                            success = false;
                        }
                        break;
                }
            
            return success;
        }

        /// <summary>
        /// The member names are passed through ToString as the names of the WMI methods to invoke,
        /// so renaming a member changes which method is called.
        /// </summary>
        private enum MsClusterCommand
        {
            BringOnline,
            TakeOffline
        }

        /// <summary>
        /// Takes the cluster resource offline and then brings it online, skipping the second step
        /// if the first returns false.
        /// </summary>
        private bool RestartMsClusteredService(string svcName)
        {
            return ExecuteMsClusterSvcCommand(svcName, MsClusterCommand.TakeOffline)
                   && ExecuteMsClusterSvcCommand(svcName, MsClusterCommand.BringOnline)
                   ;
        }

        private bool StartMsClusteredService(string svcName)
        {
            return ExecuteMsClusterSvcCommand(svcName, MsClusterCommand.BringOnline);
        }

        private bool StopMsClusteredService(string svcName)
        {
            return ExecuteMsClusterSvcCommand(svcName, MsClusterCommand.TakeOffline);   
        }

        /// <summary>
        /// Connects to the local machine's root\MSCluster WMI namespace with packet-privacy
        /// authentication and binds the MSCluster_Resource whose Name equals svcName. It then
        /// invokes the command with a TimeOut argument of 60. The out-parameters object that
        /// InvokeMethod returns is not inspected, so the result is true whenever no exception is
        /// thrown. Failures that Connect or InvokeMethod report by throwing reach the caller as
        /// exceptions.
        /// </summary>
        private bool ExecuteMsClusterSvcCommand(string svcName, MsClusterCommand cmd)
        {
            string commandName = cmd.ToString();
            
            ConnectionOptions connOptions = new ConnectionOptions();
            connOptions.Authentication = System.Management.AuthenticationLevel.PacketPrivacy;
            ManagementScope scope = new ManagementScope(@"\\.\root\MSCluster", connOptions);
   
            scope.Connect();

            ManagementPath path = new System.Management.ManagementPath(@"MSCluster_Resource.Name=""" + svcName + @"""");
   
            ManagementObject service = new ManagementObject(scope, path, new ObjectGetOptions());
   
            ManagementBaseObject parameters = service.GetMethodParameters(commandName);
   
            parameters["TimeOut"] = 60;

            service.InvokeMethod(commandName, parameters, null);
            return true;
        }

        /// <summary>
        /// Only the non-clustered case is supported; any other cluster type throws
        /// NotImplementedException.
        /// </summary>
        public ServiceControllerStatus GetServiceStatus(string svcName)
        {
            switch (_clusterType)
            {
                case ClusteringType.None:
                    return GetNonClusteredServiceStatus(svcName);
                default:
                    throw new System.NotImplementedException("Method not implemented for cluster type " + _clusterType.ToString());
            }
        }

        private ServiceControllerStatus GetNonClusteredServiceStatus(string svcName)
        {
            // Reads the status once through a new ServiceController, without waiting for any
            // state.
            ServiceController svc = new ServiceController(svcName);
            
                if (svc == null)
                {
                    log.Error("Service configured for control does not exist. Service Name: [" + svcName + "].");
                    throw new ArgumentOutOfRangeException("Service " + svcName + " does not exist.");
                }
                return svc.Status;
        }

    }
}
