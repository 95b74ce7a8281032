/*
 * Declares a store of named string and integer parameters, each addressed by a storage type;
 * getters take a default value, setters report success, and enumeration by tag returns string
 * pairs.
 */
using System.Collections.Generic;

namespace syroTra
{
    public interface IParameterStorageProvider
    {
        string GetParam(ParameterManager.StorageType storageType, string paramName, string defaultValue);
        int GetParamInt(ParameterManager.StorageType storageType, string paramName, int defaultValue);
        bool SetParam(ParameterManager.StorageType storageType, string paramName, string value);
        bool SetParamInt(ParameterManager.StorageType storageType, string paramName, int value);
        Dictionary<string, string> EnumParameterValues(ParameterManager.StorageType storageType, string tag);
    }
}
