/*
 * Lets fixed values override program settings. LockedAppSetting pairs a setting name with the
 * value that setting must take. LockedAppSettingManager keeps a static list of these and applies
 * them by reflection to the writable public fields of a DLL_Settings object, matching each field
 * name to a locked key.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using APICommon;
using APICommon.Common;
using log4net;
using log4net.Repository.Hierarchy;

namespace Core
{
    public class LockedAppSetting
    {
        public readonly string Key;
        public readonly string Type;
        public readonly object FixedValue;
        
        public LockedAppSetting(string key, string type, object fixedValue)
        {
            Key = key;
            Type = type;
            FixedValue = fixedValue;
        }
    }

    public static class LockedAppSettingManager
    {        
        /// <summary>
        /// Holds the list passed to SetLockedSettings itself, not a copy, so ClearLockedSetting
        /// removes entries from the caller's list.
        /// </summary>
        private static List<LockedAppSetting> _lockedAppSettings = new List<LockedAppSetting>();

        public static void SetLockedSettings(List<LockedAppSetting> lockedAppSettings)
        {
            _lockedAppSettings = lockedAppSettings;
        }

        public static void ClearLockedSetting(string key)
        {
            // Loops over a snapshot array, so removing items from the list during the loop does
            // not break enumeration. Every entry with the key is removed.
            foreach (LockedAppSetting setting in _lockedAppSettings.ToArray())
            {
                if (setting.Key.Equals(key))
                {
                    _lockedAppSettings.Remove(setting);
                }
            }
        }
                
        /// <summary>
        /// Readonly fields are skipped. Every other field gets the locked value when its exact name
        /// is a key, and otherwise gets its own value back. FixedValue must be assignable to the
        /// field's type, or SetValue throws.
        /// </summary>
        public static DLL_Settings ParseAppSettings(DLL_Settings settings)
        {
            FieldInfo[] fInfos = settings.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public);
            foreach (FieldInfo fInfo in fInfos)
            {
                if (fInfo != null && !fInfo.IsInitOnly)
                {
                    fInfo.SetValue(settings, GetAppSetting(fInfo.Name, fInfo.GetValue(settings)));
                }
            }
            return settings;
        }

        /// <summary>
        /// The first entry with a matching key wins, and the comparison is case-sensitive.
        /// </summary>
        public static object GetAppSetting(string key, object setting)
        {
            foreach (LockedAppSetting lockedSetting in _lockedAppSettings)
            {
                if (lockedSetting.Key.Equals(key))
                {
                    return lockedSetting.FixedValue;
                }
            }
            return setting;
        }
    }
}
