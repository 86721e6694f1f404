using UnityEngine;

internal interface IDeviceInfo
{
    string deviceId { get; set; }
    DataManager dataManager { get; set; }
}
