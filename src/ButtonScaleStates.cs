/*
 * Scales the object to 97% of its Awake scale while pressed and to 102% on release, then back to
 * the Awake scale after 0.15 s counted in Update.
 */
using UnityEngine;
using UnityEngine.EventSystems;

//отклик кнопки на нажатие масштабом, как в ShopItemStates
public class ButtonScaleStates : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
{
    private Vector3 StartLS;
    private float   ReleasedTimer;

    void Awake()
    {
        // Captured once, so every state is relative to the scale at Awake, not to any later
        // change.
        StartLS = transform.localScale;
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        transform.localScale = StartLS * 0.97f;
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        ReleasedTimer        = 0.15f;
        transform.localScale = StartLS * 1.02f;
    }

    void Update()
    {
        if (ReleasedTimer > 0f)
        {
            ReleasedTimer -= Time.deltaTime;

            if (ReleasedTimer <= 0f)
            {
                transform.localScale = StartLS;
            }
        }
    }
}
