/*
 * Wraps a native protection library that comes in 32-bit and 64-bit builds and picks the entry
 * points that match the pointer size of the process. Init first loads the library for the current
 * app domain, then checks the module envelope, and either step throws an exception built by
 * CreateException when it fails. The instance created by Init is kept in a static field, and its
 * finalizer unloads the module for the app domain.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace Templates
{
    internal class CommonTemplate
    {
        [DllImport("protectstorage32", EntryPoint = "Load", CharSet = CharSet.Auto)]
        private static extern bool Load32(Int32 appDomainId, Int32 version);
        [DllImport("protectstorage64", EntryPoint = "Load", CharSet = CharSet.Auto)]
        private static extern bool Load64(Int32 appDomainId, Int32 version);
        [DllImport("protectstorage32", EntryPoint = "Unload", CharSet = CharSet.Auto)]
        private static extern bool Unload32(Int32 moduleId, Int32 appDomainId);
        [DllImport("protectstorage64", EntryPoint = "Unload", CharSet = CharSet.Auto)]
        private static extern bool Unload64(Int32 moduleId, Int32 appDomainId);
        [DllImport("protectstorage32", EntryPoint = "CheckModuleEnvelope", CharSet = CharSet.Auto)]
        private static extern Int32 CheckModuleEnvelope32(Int32 moduleId, IntPtr errmsgBuf, IntPtr errmsgLenPtr);
        [DllImport("protectstorage64", EntryPoint = "CheckModuleEnvelope", CharSet = CharSet.Auto)]
        private static extern Int32 CheckModuleEnvelope64(Int32 moduleId, IntPtr errmsgBuf, IntPtr errmsgLenPtr);

        private const Int32 EnvironmentErrorCode = -2;
        private const String EnvironmentErrorMessage = "";
        private const Int32 ErrMsgStrLenLim = 4096;

        /// <summary>
        /// Exceptions carry fixed Mark and Type entries and the numeric Code in Data, so handlers
        /// can tell them apart from other failures by those entries.
        /// </summary>
        public static Exception CreateException(Int32 code, String message)
        {
            Exception ex = new Exception(message);
            ex.Data["Mark"] = "GUARDANT";
            ex.Data["Type"] = "Guardant Software Licensing Kit";
            ex.Data["Code"] = code;
            return ex;
        }

        private static Boolean Load(Int32 appDomainId, Int32 version)
        {
            Boolean retState = false;

            // A 4-byte pointer selects the 32-bit library and an 8-byte pointer selects the 64-bit
            // one; any other size leaves retState false, so the method throws.
            if (IntPtr.Size == 4) 
            {
                retState = Load32(appDomainId, version);
            } else
                if (IntPtr.Size == 8)
                {
                    retState = Load64(appDomainId, version);
                }

            if (retState == false)
            {
                throw CreateException(EnvironmentErrorCode, EnvironmentErrorMessage);
            }

            // This returns only true, because every failure path throws the environment error code
            // -2.
            return true;
        }

        private static Boolean Unload(Int32 moduleId, Int32 appDomainId)
        {
            Boolean retState = false;

            if (IntPtr.Size == 4)
            {
                retState = Unload32(moduleId, appDomainId);
            } else
                if (IntPtr.Size == 8)
                {
                    retState = Unload64(moduleId, appDomainId);
                }

            if (retState == false)
            {
                throw CreateException(EnvironmentErrorCode, EnvironmentErrorMessage);
            }

            return true;
        }

        /// <summary>
        /// Allocates a 4-byte length slot, zeroed first, and a 4096-byte message buffer for the
        /// native call to fill. A nonzero result is read as an error: that many bytes are copied
        /// from the buffer, decoded as UTF-8, and thrown with the result as the Code. Both blocks
        /// are freed on success and before the throw.
        /// </summary>
        public static Boolean CheckModuleEnvelope(Int32 moduleId)
        {
            IntPtr errmsgLenPnt = Marshal.AllocHGlobal(4);
            IntPtr errmsgBuf = Marshal.AllocHGlobal(ErrMsgStrLenLim);

            Marshal.WriteInt32(errmsgLenPnt, 0);

            Int32 retState = -1;

            if (IntPtr.Size == 4)
            {
                retState = CheckModuleEnvelope32(moduleId, errmsgBuf, errmsgLenPnt);
            } else
                if (IntPtr.Size == 8)
                {
                    retState = CheckModuleEnvelope64(moduleId, errmsgBuf, errmsgLenPnt);
                }

            if (retState != 0)
            {
                Int32 errorLen = Marshal.ReadInt32(errmsgLenPnt);
                Byte[] errorStr = new Byte[errorLen];
                
                Marshal.Copy(errmsgBuf, errorStr, 0, errorLen);

                string errMess = Encoding.UTF8.GetString(errorStr);                   
                
                Marshal.FreeHGlobal(errmsgLenPnt);
                Marshal.FreeHGlobal(errmsgBuf);
                
                throw CreateException(retState, errMess);
            }

            Marshal.FreeHGlobal(errmsgLenPnt);
            Marshal.FreeHGlobal(errmsgBuf);

            return true;
        }

        private static CommonTemplate _templatesObject;

        private CommonTemplate() 
        {
        }

        /// <summary>
        /// Load runs first and throws on failure, so the envelope check only runs after a
        /// successful load.
        /// </summary>
        public static void Init(Int32 nVers, Int32 moduleId)
        {
            // Kept in a static field, the instance stays reachable for the life of the app domain,
            // which delays its finalizer.
            _templatesObject = new CommonTemplate();

            Load(AppDomain.CurrentDomain.Id, nVers);

            CheckModuleEnvelope(moduleId);
        }

        /// <summary>
        /// Unload throws when the native call fails, and here that exception would be raised on the
        /// finalizer thread.
        /// </summary>
        ~CommonTemplate()
        {
            Unload(704085158, AppDomain.CurrentDomain.Id);
        }

        public static void Fake()
        {
            foreach (Assembly assmbly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assmbly == null)
                {
                    throw CreateException(EnvironmentErrorCode, EnvironmentErrorMessage);
                }
            }
        }
    }
}
