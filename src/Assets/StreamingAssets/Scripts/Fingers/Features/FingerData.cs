using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// Uma estrutura simples para holds os ângulos atuais e limites mínimos/máximos
/// de um dedo.
/// </summary>
public struct FingerAngle
{
    /// <summary>
    /// Valor atual da angulação deste dedo.
    /// </summary>
    public float curValue;

    /// <summary>
    /// Valor mínimo observado deste dedo.
    /// </summary>
    public float minValue;

    /// <summary>
    /// Valor máximo observado deste dedo.
    /// </summary>
    public float maxValue;
}
