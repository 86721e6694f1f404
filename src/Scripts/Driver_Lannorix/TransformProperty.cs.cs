/*
 * Caches a Transform's local Euler angles as Unity's Inspector shows them, which can be negative,
 * such as -30 rather than 330. It does this by reading the non-public rotationOrder property and
 * calling GetLocalEulerAngles through reflection, then parsing the printed Vector3 text.
 * Driver_Lannorix reads the cached value through GetEulerAngle, whose finger mappings clamp to
 * -80..0.
 */
using System;
using System.Globalization;
using System.Reflection;
using UnityEngine;

public class TransformProperty : MonoBehaviour
{
    private uint count = 0;
    private Vector3 eulerAngle = Vector3.zero;
    void Start()
    {
        eulerAngle = Vector3.zero;
    }
    void Update()
    {
        if (count % 2 == 0)
        {
            eulerAngle = GetInspectorRotationValueMethod();
        }
    }
    private Vector3 GetInspectorRotationValueMethod()
    {
        Type transType = transform.GetType();
        object rotationOrder = transType.GetProperty("rotationOrder", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(transform, null);

        // A result printed as "(10.0, -20.0, 0.0)" has its parentheses turned into spaces and is
        // split on commas. float.Parse accepts the surrounding spaces, and InvariantCulture keeps
        // '.' as the decimal point. Precision is whatever ToString prints.
        string[] retStr = transType.GetMethod("GetLocalEulerAngles", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(transform, new object[] { rotationOrder }).ToString().Replace('(', ' ').Replace(')', ' ').Split(',');
        return new Vector3(float.Parse(retStr[0], CultureInfo.InvariantCulture), float.Parse(retStr[1], CultureInfo.InvariantCulture), float.Parse(retStr[2], CultureInfo.InvariantCulture));
    }

    public Vector3 GetEulerAngle()
    {
        return eulerAngle;
    }
}
