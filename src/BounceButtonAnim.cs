/*
 * Scales the object by 1 + 0.05·sin(4t), about ±5% around its Awake scale, with a period near 1.57
 * s; ReturnToStartLS resets the scale only until the next Update.
 */
using System;
using UnityEngine;

//пульсация кнопки
public class BounceButtonAnim : MonoBehaviour
{
    private Vector3 StartLS;
    private float   Timer;

    void Awake()
    {
        StartLS = transform.localScale;
    }

    void Update()
    {
        Timer               += Time.deltaTime;
        transform.localScale = StartLS * (1f + 0.05f * (float)Math.Sin(Timer * 4f));
    }

    public void ReturnToStartLS()
    {
        transform.localScale = StartLS;
    }
}
