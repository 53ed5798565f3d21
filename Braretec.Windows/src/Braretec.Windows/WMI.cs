/*
 * Reads hardware and operating-system details from five WMI classes and caches them in fields that
 * the public properties expose. Each WMI class has its own group of properties, with its own lock,
 * load task and Ensure method. The first read of a property in a group starts a Task.Run that
 * enumerates the class through GetInstance and fills the group's fields through GetValue; every
 * caller then blocks on that same task. A task that completed successfully is reused for good, a
 * faulted one is replaced on the next read, and EnsureAvailable loads every group with errors
 * rethrown.
 */
using System;
using System.Globalization;
using System.Management;
using System.Threading.Tasks;
using Enums = Braretec.Windows.Enums;

namespace Braretec.Windows
{
    public class WMI
    {
        /// <summary>
        /// There is one lock per WMI class, so loading one group never contends with another. A
        /// lock guards only the creation of its load task; the query itself runs on the thread
        /// pool.
        /// </summary>
        private readonly object _baseBoardDataLock = new object();
        private readonly object _processorDataLock = new object();
        private readonly object _computerSystemDataLock = new object();
        private readonly object _computerSystemProductDataLock = new object();
        private readonly object _operatingSystemDataLock = new object();

        /// <summary>
        /// Stays null until the first access; the Ensure method reads its state to decide whether
        /// to return, wait on it or start a new task.
        /// </summary>
        private Task _baseBoardDataLoadTask;

        private string _bbManufacturer;

        private string _bbProduct;

        private string _bbVersion;

        private Task _processorDataLoadTask;
        private string _psName;
        private string _psId;

        private Task _computerSystemDataLoadTask;

        private string _csManufacturer;

        private string _csModel;

        private ulong _csTotalPhysicalMemory;

        /// <summary>
        /// Gibibytes derived from _csTotalPhysicalMemory when the computer-system group loads.
        /// </summary>
        private double _totalPhysicalMemoryGB;

        private string _csDNSHostName;

        private string _csDomain;

        private string _csWorkgroup;

        private uint _csNumberOfLogicalProcessors;

        private uint _csNumberOfProcessors;

        private string _csSystemFamily;

        private string _csName;

        private string _csUserName;

        private Task _computerSystemProductDataLoadTask;

        /// <summary>
        /// Set only when the UUID property parses as a Guid; otherwise it keeps its default value.
        /// </summary>
        private Guid _machineId;

        private Task _operatingSystemDataLoadTask;

        private string _osCaption;

        private string _osBuildNumber;

        private string _osManufacturer;

        private string _osArchitecture;

        private uint _osLanguage;

        /// <summary>
        /// Built from _osLanguage as a locale identifier, and left null when that value is 0.
        /// </summary>
        private CultureInfo _osCultureInfo;

        private string _osSerialNumber;

        private ushort _osServicePackMajorVersion;

        private ushort _osServicePackMinorVersion;

        private string _osVersion;

        /// <summary>
        /// Caption and version joined with one space, computed after both have been read.
        /// </summary>
        private string _osDisplayVersion;

        private Enums.OSType _osType;

        /// <summary>
        /// Every getter runs its group's Ensure method first, so the first read can block while WMI
        /// is queried, and a faulted load surfaces here as an AggregateException from Task.Wait.
        /// </summary>
        public string BaseBoardManufacturer
        {
            get
            {
                EnsureBaseBoardDataLoaded();
                return _bbManufacturer;
            }
        }

        public string BaseBoardProduct
        {
            get
            {
                EnsureBaseBoardDataLoaded();
                return _bbProduct;
            }
        }

        public string BaseBoardVersion
        {
            get
            {
                EnsureBaseBoardDataLoaded();
                return _bbVersion;
            }
        }

        public string ProcessorName
        {
            get
            {
                EnsureProcessorDataLoaded();
                return _psName;
            }
        }

        public string ProcessorId
        {
            get
            {
                EnsureProcessorDataLoaded();
                return _psId;
            }
        }

        public string ComputerManufacturer
        {
            get
            {
                EnsureComputerSystemDataLoaded();
                return _csManufacturer;
            }
        }

        public string ComputerModel
        {
            get
            {
                EnsureComputerSystemDataLoaded();
                return _csModel;
            }
        }

        public ulong TotalPhysicalMemory
        {
            get
            {
                EnsureComputerSystemDataLoaded();
                return _csTotalPhysicalMemory;
            }
        }

        public double TotalPhysicalMemoryGB
        {
            get
            {
                EnsureComputerSystemDataLoaded();
                return _totalPhysicalMemoryGB;
            }
        }

        public string DNSHostName
        {
            get
            {
                EnsureComputerSystemDataLoaded();
                return _csDNSHostName;
            }
        }

        public string Domain
        {
            get
            {
                EnsureComputerSystemDataLoaded();
                return _csDomain;
            }
        }

        public string Workgroup
        {
            get
            {
                EnsureComputerSystemDataLoaded();
                return _csWorkgroup;
            }
        }

        public uint NumberOfLogicalProcessors
        {
            get
            {
                EnsureComputerSystemDataLoaded();
                return _csNumberOfLogicalProcessors;
            }
        }

        public uint NumberOfProcessors
        {
            get
            {
                EnsureComputerSystemDataLoaded();
                return _csNumberOfProcessors;
            }
        }

        public string ComputerModelFamily
        {
            get
            {
                EnsureComputerSystemDataLoaded();
                return _csSystemFamily;
            }
        }

        public string ComputerName
        {
            get
            {
                EnsureComputerSystemDataLoaded();
                return _csName;
            }
        }

        public string UserName
        {
            get
            {
                EnsureComputerSystemDataLoaded();
                return _csUserName;
            }
        }

        /// <summary>
        /// Comes from Win32_ComputerSystemProduct, a group separate from the other computer-system
        /// properties, so reading it starts its own query.
        /// </summary>
        public Guid MachineId
        {
            get
            {
                EnsureComputerSystemProductDataLoaded();
                return _machineId;
            }
        }

        public string OSCaption
        {
            get
            {
                EnsureOperatingSystemDataLoaded();
                return _osCaption;
            }
        }

        public string OSBuildNumber
        {
            get
            {
                EnsureOperatingSystemDataLoaded();
                return _osBuildNumber;
            }
        }

        public string OSManufacturer
        {
            get
            {
                EnsureOperatingSystemDataLoaded();
                return _osManufacturer;
            }
        }

        public string OSArchitecture
        {
            get
            {
                EnsureOperatingSystemDataLoaded();
                return _osArchitecture;
            }
        }

        public uint OSLanguage
        {
            get
            {
                EnsureOperatingSystemDataLoaded();
                return _osLanguage;
            }
        }

        public CultureInfo OSCultureInfo
        {
            get
            {
                EnsureOperatingSystemDataLoaded();
                return _osCultureInfo;
            }
        }

        public string OSSerialNumber
        {
            get
            {
                EnsureOperatingSystemDataLoaded();
                return _osSerialNumber;
            }
        }

        public ushort OSServicePackMajorVersion
        {
            get
            {
                EnsureOperatingSystemDataLoaded();
                return _osServicePackMajorVersion;
            }
        }

        public ushort OSServicePackMinorVersion
        {
            get
            {
                EnsureOperatingSystemDataLoaded();
                return _osServicePackMinorVersion;
            }
        }

        public string OSVersion
        {
            get
            {
                EnsureOperatingSystemDataLoaded();
                return _osVersion;
            }
        }

        public string OSDisplayVersion
        {
            get
            {
                EnsureOperatingSystemDataLoaded();
                return _osDisplayVersion;
            }
        }

        public Enums.OSType OSType
        {
            get
            {
                EnsureOperatingSystemDataLoaded();
                return _osType;
            }
        }

        /// <summary>
        /// Starts the base-board load or reuses it. The rethrow flag is captured by the task that
        /// gets created, so it matters only for the call that creates the task. After a successful
        /// load with rethrow false, a later call with rethrow true returns without querying again.
        /// </summary>
        private void EnsureBaseBoardDataLoaded(bool rethrow = false)
        {
            // Fast path without locking, so a finished load is never repeated.
            if (_baseBoardDataLoadTask?.IsCompletedSuccessfully == true) return;
            // A task that is still running is neither null nor faulted, so the caller skips the
            // lock and just waits on it below.
            if (_baseBoardDataLoadTask is null or { IsFaulted: true })
                lock (_baseBoardDataLock)
                {
                    // Checked again under the lock, so that two threads that both saw a null or
                    // faulted task create only one new task.
                    if (_baseBoardDataLoadTask is null or { IsFaulted: true })
                        _baseBoardDataLoadTask = Task.Run(() =>
                        {
                            GetInstance("Win32_BaseBoard", delegate(ManagementBaseObject instance)
                            {
                                _bbManufacturer = GetValue(instance, "Manufacturer", rethrow);
                                _bbProduct = GetValue(instance, "Product", rethrow);
                                _bbVersion = GetValue(instance, "Version", rethrow);
                                // Returning true stops GetInstance at the first board with a
                                // non-blank manufacturer. Otherwise later instances overwrite
                                // these fields, so when no instance matches, the last one's values
                                // remain.
                                return !string.IsNullOrWhiteSpace(_bbManufacturer);
                            });
                        });
                }

            // Blocks until the query ends. If the task faulted, Wait throws an AggregateException
            // and the next call starts a fresh task.
            _baseBoardDataLoadTask.Wait();
        }

        private void EnsureProcessorDataLoaded(bool rethrow = false)
        {
            if (_processorDataLoadTask?.IsCompletedSuccessfully == true) return;
            if (_processorDataLoadTask is null or { IsFaulted: true })
                lock (_processorDataLock)
                {
                    if (_processorDataLoadTask is null or { IsFaulted: true })
                        _processorDataLoadTask = Task.Run(() =>
                        {
                            GetInstance("Win32_Processor", delegate(ManagementBaseObject instance)
                            {
                                _psName = GetValue(instance, "Name", rethrow);
                                _psId = GetValue(instance, "ProcessorId", rethrow);
                                // Enumeration stops at the first processor with a non-blank name,
                                // so with several processors both fields come from that one.
                                return !string.IsNullOrWhiteSpace(_psName);
                            });
                        });
                }

            _processorDataLoadTask.Wait();
        }

        private void EnsureComputerSystemDataLoaded(bool rethrow = false)
        {
            if (_computerSystemDataLoadTask?.IsCompletedSuccessfully == true)
                return;

            if (_computerSystemDataLoadTask is null or { IsFaulted: true })
                lock (_computerSystemDataLock)
                {
                    if (_computerSystemDataLoadTask is null or { IsFaulted: true })
                        _computerSystemDataLoadTask = Task.Run(() =>
                        {
                            GetInstance("Win32_ComputerSystem", delegate(ManagementBaseObject instance)
                            {
                                _csManufacturer = GetValue(instance, "Manufacturer", rethrow);
                                _csModel = GetValue(instance, "Model", rethrow);
                                // Read as ulong; a value that is not already a ulong goes through
                                // the cast and Convert.ChangeType steps in GetValue<T>.
                                _csTotalPhysicalMemory = GetValue<ulong>(instance, "TotalPhysicalMemory", rethrow);
                                _csDNSHostName = GetValue(instance, "DNSHostName", rethrow);
                                _csDomain = GetValue(instance, "Domain", rethrow);
                                _csWorkgroup = GetValue(instance, "Workgroup", rethrow);
                                _csNumberOfLogicalProcessors = GetValue<uint>(instance, "NumberOfLogicalProcessors", rethrow);
                                _csNumberOfProcessors = GetValue<uint>(instance, "NumberOfProcessors", rethrow);
                                _csSystemFamily = GetValue(instance, "SystemFamily", rethrow);
                                _csName = GetValue(instance, "Name", rethrow);
                                _csUserName = GetValue(instance, "UserName", rethrow);
                                _totalPhysicalMemoryGB = Convert.ToDouble(_csTotalPhysicalMemory) / 1024 / 1024 / 1024;
                                // Only the Name property decides whether this instance is accepted
                                // and enumeration stops.
                                return !string.IsNullOrWhiteSpace(_csName);
                            });
                        });
                }

            _computerSystemDataLoadTask.Wait();
        }

        private void EnsureComputerSystemProductDataLoaded(bool rethrow = false)
        {
            if (_computerSystemProductDataLoadTask?.IsCompletedSuccessfully == true) return;
            if (_computerSystemProductDataLoadTask is null or { IsFaulted: true })
                lock (_computerSystemProductDataLock)
                {
                    if (_computerSystemProductDataLoadTask is null or { IsFaulted: true })
                        _computerSystemProductDataLoadTask = Task.Run(() =>
                        {
                            GetInstance("Win32_ComputerSystemProduct", delegate(ManagementBaseObject instance)
                            {
                                // Taken through the string GetValue, so a missing property yields
                                // null and TryParse returns false.
                                string machineId = GetValue(instance, "UUID", rethrow);
                                if (Guid.TryParse(machineId, out Guid parsedMachineId))
                                {
                                    _machineId = parsedMachineId;
                                    return true;
                                }

                                // An unparsable UUID rejects this instance and enumeration moves
                                // on. If none parses, the task still completes successfully and
                                // the load is not retried.
                                return false;
                            });
                        });
                }

            _computerSystemProductDataLoadTask.Wait();
        }

        private void EnsureOperatingSystemDataLoaded(bool rethrow = false)
        {
            if (_operatingSystemDataLoadTask?.IsCompletedSuccessfully == true) return;
            if (_operatingSystemDataLoadTask is null or { IsFaulted: true })
                lock (_operatingSystemDataLock)
                {
                    if (_operatingSystemDataLoadTask is null or { IsFaulted: true })
                        _operatingSystemDataLoadTask = Task.Run(() =>
                        {
                            GetInstance("Win32_OperatingSystem", delegate(ManagementBaseObject instance)
                            {
                                _osCaption = GetValue(instance, "Caption", rethrow);
                                _osBuildNumber = GetValue(instance, "BuildNumber", rethrow);
                                _osManufacturer = GetValue(instance, "Manufacturer", rethrow);
                                _osArchitecture = GetValue(instance, "OSArchitecture", rethrow);
                                _osLanguage = GetValue<uint>(instance, "OSLanguage", rethrow);
                                _osSerialNumber = GetValue(instance, "SerialNumber", rethrow);
                                _osServicePackMajorVersion = GetValue<ushort>(instance, "ServicePackMajorVersion",
                                    rethrow);
                                _osServicePackMinorVersion = GetValue<ushort>(instance, "ServicePackMinorVersion",
                                    rethrow);
                                _osVersion = GetValue(instance, "Version", rethrow);
                                // Read straight into the enum type. A boxed value that is not
                                // already that enum goes through the cast and conversion steps of
                                // GetValue<T>; with rethrow false, a failure leaves the default.
                                _osType = GetValue<Enums.OSType>(instance, "OSType", rethrow);
                                // A value of 0 is treated as no language and builds no
                                // CultureInfo. A nonzero value that is not a known locale
                                // identifier, or is above int.MaxValue, throws inside the task and
                                // faults it.
                                if (_osLanguage > 0)
                                    _osCultureInfo = new CultureInfo(Convert.ToInt32(_osLanguage));

                                // Null parts format as empty. For example, "Microsoft Windows 11
                                // Pro" and "10.0.22631" give "Microsoft Windows 11 Pro
                                // 10.0.22631".
                                _osDisplayVersion = $"{_osCaption} {_osVersion}";
                                return !string.IsNullOrWhiteSpace(_osCaption);
                            });
                        });
                }

            _operatingSystemDataLoadTask.Wait();
        }

        /// <summary>
        /// Loads all five groups in turn, passing rethrow true so that property read and cast
        /// errors fault the load task. The first failing group throws an AggregateException and
        /// stops the remaining loads. Groups already loaded successfully are not queried again.
        /// </summary>
        public void EnsureAvailable()
        {
            EnsureBaseBoardDataLoaded(true);
            EnsureProcessorDataLoaded(true);
            EnsureComputerSystemDataLoaded(true);
            EnsureComputerSystemProductDataLoaded(true);
            EnsureOperatingSystemDataLoaded(true);
        }

        /// <summary>
        /// Enumerates the instances of a WMI class, disposing each one after the callback runs, and
        /// stops at the first instance for which the callback returns true. Exceptions from
        /// creating or querying the class are not caught here and fault the calling load task.
        /// </summary>
        private static void GetInstance(string className, Func<ManagementBaseObject, bool> useInstance)
        {
            using (var managementClass = new ManagementClass(className))
            using (var instances = managementClass.GetInstances())
            {
                // With no collection to enumerate, no field is set and the load still completes
                // successfully.
                if (instances == null) return;
                foreach (var instance in instances)
                    if (instance != null)
                        using (instance)
                        {
                            // The using block disposes the instance even when the loop breaks
                            // here.
                            if (useInstance(instance))
                                break;
                        }
            }
        }

        /// <summary>
        /// A null property value stays null; any other value is turned into a string with ToString.
        /// </summary>
        private static string GetValue(ManagementBaseObject instance, string propertyName, bool rethrow)
        {
            return GetValue<object>(instance, propertyName, rethrow)?.ToString();
        }

        /// <summary>
        /// Brings a property value to T in up to three steps: a type test, an explicit cast, then
        /// Convert.ChangeType. With rethrow false, each failure is swallowed and the method moves
        /// on, ending in default(T). With rethrow true, the first failing step rethrows and the
        /// method ends there.
        /// </summary>
        private static T GetValue<T>(ManagementBaseObject instance, string propertyName, bool rethrow)
        {
            void WriteError(string message)
            {
            }

            object value = null;
            try
            {
                value = instance.GetPropertyValue(propertyName);
            }
            catch (Exception e)
            {
                WriteError($"WMI: Error: Failed to get property: {e}");
                if (rethrow) throw;
                return default;
            }

            // A null value never matches the type test, so it goes on to the cast.
            if (value is T typedValue) return typedValue;
            try
            {
                // Casting an object unboxes, so it succeeds only for the exact boxed type. For
                // example, a boxed uint cast to ulong throws InvalidCastException, and null cast
                // to a value type throws NullReferenceException.
                return (T)value;
            }
            catch (Exception e)
            {
                WriteError($"WMI: Error: Failed to cast value to target type: {e}");
                if (rethrow) throw;
            }

            try
            {
                // Converts between IConvertible types, e.g. a boxed uint to ulong. A null value
                // for a value type throws InvalidCastException, and with rethrow false this ends
                // in default(T).
                return (T)Convert.ChangeType(value, typeof(T));
            }
            catch (Exception e)
            {
                WriteError($"WMI: Error: Failed to convert value to target type: {e}");
                if (rethrow) throw;
            }

            return default;
        }
    }
}
