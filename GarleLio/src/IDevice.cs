/*
 * IDevice is an empty marker that every device interface extends. ConnectionStringHandler turns a
 * "key=value;" string into lowercase parameters, and DeviceFactory reads the driver, ip and port
 * from it. The factory scans the configured assemblies for types marked with DriverNameAttribute
 * and maps each driver name to its type. GetDevice then instantiates the matching type: it
 * connects INetDevice types and checks IsAlive for other IAvailableDevice types. Event and
 * EventRecord are the serializable payloads that display devices store under integer keys.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace GarleLio
{
    /// <summary>
    /// Representa un dispositivo, base de todas las interfaces de dispositivo.
    /// </summary>
    public interface IDevice
    {
    }

    /// <summary>
    /// Both keys and values are lowercased on parsing, so indexer lookups only succeed with
    /// lowercase keys. The PARAM_NAME_* and PARAM_VALUE_* constants are already lowercase.
    /// </summary>
    public class ConnectionStringHandler
    {
        public const string PARAM_NAME_DRIVER = "driver";
        public const string PARAM_NAME_IP = "ip";
        public const string PARAM_NAME_PORT = "port";

        public const string PARAM_VALUE_DRIVER_SUPREMA = "suprema";
        public const string PARAM_VALUE_DRIVER_BIOSTATION = "biostation";
        public const string PARAM_VALUE_DRIVER_BIOENTRYPLUS = "bioentryplus";
        public const string PARAM_VALUE_DRIVER_BIOLITE = "biolitenet";
        public const string PARAM_VALUE_DRIVER_XPASS = "xpass";
        public const string PARAM_VALUE_DRIVER_UFE30 = "ufe3.0";
        public const string PARAM_VALUE_DRIVER_ZK = "zk";
        public const string PARAM_VALUE_DRIVER_ZK_LEGACY = "zkl";
        public const string PARAM_VALUE_DRIVER_ZK_DESK = "zkd";
        public const string PARAM_VALUE_DRIVER_ZK_USB = "zk.usb";
        public const string PARAM_VALUE_DRIVER_VT = "vtlite";
        public const string PARAM_VALUE_DRIVER_VT_PROXY = "vtproxy";
        public const string PARAM_VALUE_DRIVER_DP = "dp";
        public const string PARAM_VALUE_DRIVER_VERIFINGER = "futronicfs84vf";
        public const string PARAM_VALUE_DRIVER_VERILOOK = "verilook";

        /// <summary>
        /// Being sorted, the keys are enumerated in key order rather than input order, which shapes
        /// ToString output.
        /// </summary>
        private SortedDictionary<string, string> parameters = new SortedDictionary<string, string>();

        public ConnectionStringHandler(string _connectionString)
        {
            GetParameters(_connectionString);
        }

        private void GetParameters(string _connectionString)
        {
            string[] parameters_ = _connectionString.Split(';');
            foreach (string item in parameters_)
            {
                if (item.Contains("="))
                {
                    string[] pieces = item.Split('=');
                    parameters[pieces[0].Trim().ToLower()] = pieces[1].Trim().ToLower();
                }
            }
        }

        /// <summary>
        /// A missing key returns null instead of throwing, which GetDevice relies on to treat
        /// absent ip or port as optional. The key is not lowercased here, so "Driver" returns null.
        /// </summary>
        public string this[string _key]
        {
            get
            {
                try
                {
                    return parameters[_key];
                }
                catch (KeyNotFoundException)
                {
                    return null;
                }
            }
        }

        public bool ContainsKey(string _key)
        {
            return parameters.ContainsKey(_key);
        }

        public override string ToString()
        {
            string result = "";
            foreach (string key in parameters.Keys)
            {
                result += key + "=" + parameters[key] + ";";
            }
            return result;
        }
    }

    [DataContract]
    public class Event
    {
        [DataMember]
        public bool enabled;
        [DataMember]
        public string message;
        [DataMember]
        public bool relay;
    }

    /// <summary>
    /// Pairs an Event with its key for the bulk SetEvents and GetEvents calls on IDisplayDevice.
    /// </summary>
    [DataContract]
    public class EventRecord
    {
        [DataMember]
        public int Key;
        [DataMember]
        public Event Event;

        public EventRecord(int key, Event evt)
        {
            Key = key;
            Event = evt;
        }
    }

    public class DeviceFactory
    {
        /// <summary>
        /// An optional filter applied during ReloadDeviceTypes. A type is registered only if it has
        /// a driver name and the filter returns true.
        /// </summary>
        public delegate bool TypeMatch(Type type);

        private Dictionary<string, Type> deviceTypeDic;
        private StringCollection filePaths;
        private TypeMatch typeMatch;

        private TraceSource tracer = new TraceSource("GarleLio");

        public DeviceFactory(StringCollection filePaths)
        {
            this.filePaths = filePaths;
            this.typeMatch = null;
            tracer.TraceInformation("DeviceFactory.ctor(...)");
        }

        public DeviceFactory(StringCollection filePaths, TypeMatch typeMatch)
        {
            this.filePaths = filePaths;
            this.typeMatch = typeMatch;
            tracer.TraceInformation("DeviceFactory.ctor(...)");
        }

        /// <summary>
        /// Any missing parameter arrives as null. A null driver makes the overload below return
        /// null.
        /// </summary>
        public IDevice GetDevice(ConnectionStringHandler handler)
        {
            return GetDevice(handler[ConnectionStringHandler.PARAM_NAME_DRIVER],
                handler[ConnectionStringHandler.PARAM_NAME_IP], handler[ConnectionStringHandler.PARAM_NAME_PORT]);
        }

        public IDevice GetDevice(string driverName, string ip, string port)
        {
            tracer.TraceInformation("DeviceFactory.GetDevice(driver={0}, ip={1}, port={2})", driverName, ip, port);

            Type type;
            // Reading DeviceTypes loads the assemblies on first use. An unknown or null driver
            // name returns null rather than throwing.
            if (driverName == null || !DeviceTypes.TryGetValue(driverName, out type))
            {
                tracer.TraceInformation("DeviceFactory.GetDevice(...) error: Driver not found");
                return null;
            }

            bool isNetDevice = typeof(INetDevice).IsAssignableFrom(type);

            if (isNetDevice && ip == null)
            {
                tracer.TraceInformation("DeviceFactory.GetDevice(...) error: Device is INetDevice and parameter IP is null");
                return null;
            }

            // Requires a public parameterless constructor on the driver type.
            IDevice result = Activator.CreateInstance(type) as IDevice;
            if (isNetDevice)
            {
                // The port text goes through long.Parse, so a non-numeric port throws
                // FormatException to the caller. Exceptions from Connect also propagate.
                if (port != null)
                    (result as INetDevice).Connect(ip, long.Parse(port));
                else
                    (result as INetDevice).Connect(ip);
            }
            else
            {
                // Busca si el dispositivo es de tipo IAvailableDevice
                bool isAvailableDevice = typeof(IAvailableDevice).IsAssignableFrom(type);
                // A non-network device that can report availability is returned only when IsAlive
                // is true. Any other type is returned without a check.
                if (isAvailableDevice)
                    if (!(result as IAvailableDevice).IsAlive())
                        return null;
            }

            return result;
        }

        public Dictionary<string, Type> DeviceTypes
        {
            get
            {
                if (deviceTypeDic == null)
                    ReloadDeviceTypes();
                return deviceTypeDic;
            }
        }

        /// <summary>
        /// Clearing the cache makes the next DeviceTypes read rescan the new paths.
        /// </summary>
        public StringCollection FilePaths
        {
            set
            {
                filePaths = value;
                deviceTypeDic = null;
            }
        }

        /// <summary>
        /// Only the file name without extension is used, and it is passed to Assembly.Load as an
        /// assembly name. The directory part is ignored, so "C:\drivers\Foo.dll" loads assembly
        /// "Foo" through normal probing. A failure on one path is logged and the loop continues
        /// with the next.
        /// </summary>
        public void ReloadDeviceTypes()
        {
            tracer.TraceInformation("DeviceFactory.ReloadDeviceTypes(): Begins with {0} paths...", filePaths.Count);

            if (deviceTypeDic == null)
                deviceTypeDic = new Dictionary<string, Type>();
            else
                deviceTypeDic.Clear();

            foreach (string filePath in filePaths)
            {
                try
                {
                    string assemblyName = Path.GetFileNameWithoutExtension(filePath);
                    tracer.TraceInformation("DeviceFactory.ReloadDeviceTypes(): Loading {0}...", assemblyName);
                    Assembly dll = Assembly.Load(assemblyName);
                    if (dll == null)
                    {
                        tracer.TraceInformation("DeviceFactory.ReloadDeviceTypes(): --> Failed loading {0}...", assemblyName);
                        continue;
                    }

                    tracer.TraceInformation("DeviceFactory.ReloadDeviceTypes(): --> Looping throught types found...");

                    foreach (Type type in dll.GetTypes())
                    {
                        // Inherited attributes count, and only the first attribute's Name is used.
                        // When two types share a driver name, the one scanned later overwrites the
                        // earlier entry.
                        object[] attributes = type.GetCustomAttributes(typeof(DriverNameAttribute), true);
                        if (attributes == null || attributes.Length == 0)
                        {
                            tracer.TraceInformation("DeviceFactory.ReloadDeviceTypes():   --> Type {0} has not DriverName attribute", type.Name);
                        }
                        else
                        {
                            string driverName = (attributes[0] as DriverNameAttribute).Name;
                            tracer.TraceInformation("DeviceFactory.ReloadDeviceTypes():   --> Type {0} HAS DriverName attribute. Matching others constraints...", type.Name);

                            // Si typeMatch no es null, busca el tipo que satisface los requisitos impuestos
                            if (typeMatch == null || typeMatch(type))
                            {
                                tracer.TraceInformation("DeviceFactory.ReloadDeviceTypes():     --> Success, driver name: {0}", driverName);
                                deviceTypeDic[driverName] = type;
                            }
                        }
                    }
                }
                catch (ReflectionTypeLoadException tle)
                {
                    StringBuilder sb = new StringBuilder();
                    foreach (Exception ledr in tle.LoaderExceptions)
                        sb.AppendLine(ledr.ToString());
                    tracer.TraceEvent(TraceEventType.Error, 0, "DeviceFactory.ReloadDeviceTypes(): Error {0}, loader exceptions: {1}", tle.ToString(), sb.ToString());
                }
                catch (Exception exc)
                {
                    tracer.TraceEvent(TraceEventType.Error, 0, "DeviceFactory.ReloadDeviceTypes(): Error {0}", exc.ToString());
                }
            }
        }
    }
}
