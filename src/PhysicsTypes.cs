using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Keysight.Physics
{
    /// <summary>
    /// The sweep mixing mode a flatness correction was taken with.
    /// </summary>
    public enum UserSweepTypeEnum
    {
        NotSet
    }
}

namespace Agilent.Physics
{
    /// <summary>
    /// The IF path of a flatness correction.
    /// </summary>
    public enum IFTypes
    {
        B450Hz
    }

    /// <summary>
    /// The input the signal comes in on.
    /// </summary>
    public enum SignalInput
    {
        RFInput
    }

    /// <summary>
    /// The RF preselector filter path; FlatnessParameters keeps it as an integer.
    /// </summary>
    public enum RFPresel_BandLockEnum
    {
        Hz0_26
    }

    /// <summary>
    /// The folder the program runs from, ending in a separator.
    /// </summary>
    public class PhysicsPath
    {
        static readonly PhysicsPath m_Instance = new PhysicsPath();

        public static PhysicsPath Instance
        {
            get
            {
                return m_Instance;
            }
        }

        public string Path
        {
            get
            {
                return AppDomain.CurrentDomain.BaseDirectory;
            }
        }
    }

    /// <summary>
    /// Reads values under HKEY_LOCAL_MACHINE.
    /// </summary>
    public class RegistryAccess
    {
        static readonly RegistryAccess m_Instance = new RegistryAccess();

        public static RegistryAccess Instance
        {
            get
            {
                return m_Instance;
            }
        }

        /// <summary>
        /// The value of name under HKLM\key, or null when the key or the value is missing.
        /// </summary>
        public object GetRegistryValue(string key, string name)
        {
            using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(key))
            {
                return (regKey == null) ? null : regKey.GetValue(name);
            }
        }
    }

    /// <summary>
    /// An equality comparer built from a lambda. Every item hashes alike, so the hash agrees
    /// with whatever equality it is given and only the lambda decides.
    /// </summary>
    public class LambdaEqualComparer<T> : IEqualityComparer<T>
    {
        readonly Func<T, T, bool> m_Equals;

        public LambdaEqualComparer(Func<T, T, bool> equals)
        {
            m_Equals = equals;
        }

        public bool Equals(T x, T y)
        {
            return m_Equals(x, y);
        }

        public int GetHashCode(T obj)
        {
            return 0;
        }
    }
}
