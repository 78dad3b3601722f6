/*
 * Loads a device driver assembly at run time and drives it only through reflection, so no
 * compile-time reference to it is needed. The HPTDCManager constructor searches the executable's
 * directory and then each Path entry for the driver file matching the process architecture. It
 * loads that file into the shared static assembly and creates the driver's own HPTDCManager
 * object. The wrapper methods then invoke that object's methods by name. GetTDCInfo copies the
 * driver's info object field by field into a local HPTDCInfo. A construction that succeeds must
 * come before any other call.
 */
using System;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Windows.Forms;
using System.Runtime.CompilerServices;

namespace TDC8HPTestFW46
{
    public class HPTDC
    {
        /// <summary>
        /// Static, so every HPTDCManager instance shares the most recently loaded assembly.
        /// </summary>
        private static Assembly ass;
        /// <summary>
        /// Static and rewritten by each constructor call; it decides which of the two driver file
        /// names is searched for.
        /// </summary>
        private static Boolean isX64;

        public HPTDC()
        {
        }

        public class HPTDCManager
        {
            /// <summary>
            /// The driver's own manager object that every wrapper method invokes on; it stays null
            /// if loading or creation fails partway.
            /// </summary>
            private object tdcManager;
            private Type typeManager;
            private HPTDCInfo tdcInfo;
            /// <summary>
            /// Receives a fresh instance of the driver's info type on each GetTDCInfo call; the
            /// returned data is read from a different object.
            /// </summary>
            private object driverInfo;
            private Type typeInfo;
            private Type[] assTypes;

            /// <summary>
            /// Both file names are needed because only the one matching the process architecture is
            /// searched for. Throws if no directory holds it. Returns quietly, with tdcManager
            /// still null, if loading fails or no matching type is found.
            /// </summary>
            public HPTDCManager(String x86HPDriver, String x64HPDriver)
            {
                tdcManager = null;
                tdcInfo = null;
                assTypes = null;
                typeInfo = null;
                typeManager = null;

                // Search order is the executable's directory first, then each Path entry in order;
                // empty entries from doubled or trailing semicolons are dropped.
                String[] dirs = (Path.GetDirectoryName(Application.ExecutablePath) + ";" + Environment.GetEnvironmentVariable("Path")).Split(new String[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                // Any PROCESSOR_ARCHITECTURE value other than "AMD64" selects the x86 file name.
                isX64 = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE").CompareTo("AMD64") == 0;
                String dllPath = (isX64) ? (@"\" + x64HPDriver) : (@"\" + x86HPDriver);
                // The first directory holding the file wins. For example "C:\app" plus "\x.dll"
                // becomes "C:\app\x.dll", and the loop stops.
                foreach (String d in dirs)
                {
                    if (File.Exists(d + dllPath))
                    {
                        dllPath = d + dllPath;
                        break;
                    }
                }

                // A leading backslash means no directory matched and the bare relative name is
                // still in place.
                if (dllPath.Substring(0, 1).Equals(@"\"))
                {
                    throw (new Exception(@"HPTDCDLL not found"));
                }

                if (File.Exists(dllPath))
                {
                    try
                    {
                        // LoadFile takes the exact path found above; a failure here is only traced
                        // and leaves the manager unusable.
                        ass = Assembly.LoadFile(dllPath);
                    }
                    catch (Exception e)
                    {
                        Trace.Write(e);
                        return;
                    }

                    assTypes = ass.GetExportedTypes();

                    // Matching is on the simple name only, so a type named HPTDCManager in any
                    // namespace qualifies; if several match, the last one is kept.
                    foreach (Type type in assTypes)
                    {
                        if (type.Name.Equals("HPTDCManager"))
                        {
                            typeManager = type;
                        }
                    }

                    if (typeManager == null)
                    {
                        return;
                    }

                    try
                    {
                        // Needs a public parameterless constructor on the driver type; if creation
                        // fails, tdcManager stays null.
                        tdcManager = Activator.CreateInstance(typeManager);
                    }
                    catch (Exception e)
                    {
                        Trace.Write(e);
                    }
                }
                else
                {
                    throw (new Exception(dllPath + " not found"));
                }
            }

            public void Init()
            {
                try
                {
                    // Any failure inside the driver is traced and replaced with a generic
                    // exception, so the caller sees only the method name.
                    typeManager.InvokeMember("Init", BindingFlags.InvokeMethod, null, tdcManager, null);
                }
                catch (Exception e)
                {
                    Trace.Write(e);
                    throw (new Exception("Init in HPTDCManager failed"));
                }
            }

            public int GetTDCCount()
            {
                int retVal = 0;
                try
                {
                    // The cast unboxes, so the driver method must return exactly Int32; any other
                    // type raises InvalidCastException, which becomes the generic failure.
                    retVal = (int)(typeManager.InvokeMember("GetTDCCount", BindingFlags.InvokeMethod, null, tdcManager, null));
                }
                catch (Exception e)
                {
                    Trace.Write(e);
                    throw (new Exception("GetTDCCount in HPTDCManager failed"));
                }
                return retVal;
            }

            /// <summary>
            /// Returns the previously stored tdcInfo, which is null before the first success, when
            /// the driver has no HPTDCInfo type or it cannot be created. Otherwise it fills a new
            /// HPTDCInfo from the driver's result for TDCNumber.
            /// </summary>
            public HPTDCInfo GetTDCInfo(Int32 TDCNumber)
            {
                HPTDCInfo info = new HPTDCInfo();

                // The lookup is repeated on every call; the last exported type named HPTDCInfo is
                // used.
                foreach (Type type in assTypes)
                {
                    if (type.Name.Equals("HPTDCInfo"))
                    {
                        typeInfo = type;
                    }
                }

                if (typeInfo == null)
                {
                    return tdcInfo;
                }

                try
                {
                    driverInfo = Activator.CreateInstance(typeInfo);
                }
                catch (Exception e)
                {
                    Trace.Write(e);
                    return tdcInfo;
                }

                try
                {
                    // TDCNumber is boxed as Int32, so the driver method must accept an Int32
                    // parameter.
                    object obj = typeManager.InvokeMember("GetTDCInfo", BindingFlags.InvokeMethod, null, tdcManager, new object[] { TDCNumber });
                    // Only public fields are copied. Names not matched below are ignored, and
                    // fields the driver lacks keep their defaults (0, false or null).
                    FieldInfo[] fields = obj.GetType().GetFields();
                    foreach (FieldInfo field in fields)
                    {
                        object fValue = field.GetValue(obj);

                        if (field.Name.Equals("index"))
                        {
                            // Each cast below unboxes, so the driver field's type must match
                            // exactly; for example an Int64 index throws, and the whole call
                            // fails.
                            info.index = (int)fValue;
                        }
                        if (field.Name.Equals("channelStart"))
                        {
                            info.channelStart = (int)fValue;
                        }
                        if (field.Name.Equals("channelCount"))
                        {
                            info.channelCount = (int)fValue;
                        }
                        if (field.Name.Equals("highResChannelCount"))
                        {
                            info.highResChannelCount = (int)fValue;
                        }
                        if (field.Name.Equals("highResChannelStart"))
                        {
                            info.highResChannelStart = (int)fValue;
                        }
                        if (field.Name.Equals("lowResChannelCount"))
                        {
                            info.lowResChannelCount = (int)fValue;
                        }
                        if (field.Name.Equals("lowResChannelStart"))
                        {
                            info.lowResChannelStart = (int)fValue;
                        }
                        if (field.Name.Equals("resolution"))
                        {
                            info.resolution = (double)fValue;
                        }
                        if (field.Name.Equals("serialNumber"))
                        {
                            info.serialNumber = (int)fValue;
                        }
                        if (field.Name.Equals("version"))
                        {
                            info.version = (int)fValue;
                        }
                        if (field.Name.Equals("fifoSize"))
                        {
                            info.fifoSize = (int)fValue;
                        }
                        if (field.Name.Equals("INLCorrection"))
                        {
                            // Both arrays are copied by reference, so info shares them with the
                            // driver's result object.
                            info.INLCorrection = (int[])fValue;
                        }
                        if (field.Name.Equals("DNLData"))
                        {
                            info.DNLData = (ushort[])fValue;
                        }
                        if (field.Name.Equals("flashValid"))
                        {
                            info.flashValid = (Boolean)fValue;
                        }
                        if (field.Name.Equals("boardConfiguration"))
                        {
                            info.boardConfiguration = (byte)fValue;
                        }
                        if (field.Name.Equals("reserved2"))
                        {
                            info.reserved2 = (ushort)fValue;
                        }
                        if (field.Name.Equals("bufferSize"))
                        {
                            info.bufferSize = (int)fValue;
                        }
                        // Stored after every field, so an exception partway through still leaves a
                        // partly filled info stored.
                        tdcInfo = info;
                    }
                }
                catch (Exception e)
                {
                    Trace.Write(e);
                    throw (new Exception("GetTDCInfo in HPTDCManager failed"));
                }
                // On success this is the same object as info.
                return tdcInfo;
            }

            /// <summary>
            /// The result is compared against a fixed expected value in Main before Init is called.
            /// </summary>
            public int GetDriverVersion()
            {
                int retVal = 0;
                try
                {
                    retVal = (int)(typeManager.InvokeMember("GetDriverVersion", BindingFlags.InvokeMethod, null, tdcManager, null));
                }
                catch (Exception e)
                {
                    Trace.Write(e);
                    throw (new Exception("getDriverVersion in HPTDCManager failed"));
                }
                return retVal;
            }

            /// <summary>
            /// Main's cleanup calls the driver's CleanUp only when this state is not 1.
            /// </summary>
            public int GetState()
            {
                int retVal = 0;
                try
                {
                    retVal = (int)(typeManager.InvokeMember("GetState", BindingFlags.InvokeMethod, null, tdcManager, null));
                }
                catch (Exception e)
                {
                    Trace.Write(e);
                    throw (new Exception("GetState in HPTDCManager failed"));
                }
                return retVal;
            }

            public void Reconfigure()
            {
                try
                {
                    typeManager.InvokeMember("Reconfigure", BindingFlags.InvokeMethod, null, tdcManager, null);
                }
                catch (Exception e)
                {
                    Trace.Write(e);
                    throw (new Exception("Reconfigure in HPTDCManager failed"));
                }
            }

            public void CleanUp()
            {
                try
                {
                    typeManager.InvokeMember("CleanUp", BindingFlags.InvokeMethod, null, tdcManager, null);
                }
                catch (Exception e)
                {
                    Trace.Write(e);
                    throw (new Exception("CleanUp in HPTDCManager failed"));
                }
            }

            /// <summary>
            /// Releases nothing itself; it only tells the garbage collector to skip finalization of
            /// this object.
            /// </summary>
            public void Dispose()
            {
                GC.SuppressFinalize(this);
            }

        }

        /// <summary>
        /// A plain data holder whose field names must match the driver's info fields exactly,
        /// because GetTDCInfo copies values by name.
        /// </summary>
        public class HPTDCInfo
        {
            public Int32 index;
            public Int32 channelStart;
            public Int32 channelCount;
            public Int32 highResChannelCount;
            public Int32 highResChannelStart;
            public Int32 lowResChannelCount;
            public Int32 lowResChannelStart;
            public double resolution;
            public Int32 serialNumber;
            public Int32 version;
            public Int32 fifoSize;
            public Int32[] INLCorrection;
            public UInt16[] DNLData;
            public Boolean flashValid;
            public byte boardConfiguration;
            public UInt16 reserved2;
            public Int32 bufferSize;

            public HPTDCInfo()
            {
            }

            public void Dispose()
            {
                GC.SuppressFinalize(this);
            }
        }

    }
}
