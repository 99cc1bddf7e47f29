/*
 * Reads a JSON list of device connection records from the plugin data storage directory once,
 * inside the constructor, and exposes it through the Devices list. A missing file leaves the list
 * empty, and so does a file that fails to load; that file is renamed aside first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Resto.Front.Api.V6;

namespace LormeDor.Front.Plugins.ACS.HikLock.Cache
{
    /// <summary>
    /// Загружает данные о подключенных устройствах
    /// </summary>
    public class DeviceLoader
    {
        private readonly string _fileName;
        public readonly List<DeviceInfo> Devices = new List<DeviceInfo>();
        
        /// <param name="filename">Name of the file where info is stored, ex. "devices.json"</param>
        public DeviceLoader(string filename)
        {
            // The check is case-sensitive, so a name ending in ".JSON" is rejected before any file
            // access.
            if (!filename.EndsWith(".json"))
                throw new Exception("Unsupported file format, file should be a .json file");
            _fileName = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), filename);
            if (File.Exists(_fileName))
            {
                try
                {
                    PluginContext.Log.Info("Загрузка данных об устройствах из файла " + _fileName + "...");
                    List<DeviceInfo> devices = JsonConvert.DeserializeObject<List<DeviceInfo>>(File.ReadAllText(_fileName));
                    // A file whose content is the JSON literal null deserializes to null, and this
                    // check keeps the empty list in that case.
                    if (devices != null)
                        Devices = devices;
                }
                catch (Exception)
                {
                    //Файл не читается, переименовываем его
                    PluginContext.Log.Info("Не удалось загрузить данные из файла " + _fileName + "...");
                    // Removes the last ".json" and appends the current time plus "-bug.json", so
                    // devices.json becomes devices-dd-MM-yyyy-HH-mm-bug.json and the next load no
                    // longer fails on the same file.
                    var newName = _fileName.Remove(_fileName.LastIndexOf(".json"), 5) + "-" + DateTime.Now.ToString("dd-MM-yyyy-HH-mm") + "-bug.json";
                    File.Move(_fileName, newName);    
                    PluginContext.Log.Info("Старый файл переименован в " + newName + ". Загрузка стандартных настроек");
                }
                
            }
            PluginContext.Log.Info("Данные об устройствах загружены");
        }
    }
}
