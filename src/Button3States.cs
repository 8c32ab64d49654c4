/*
 * Swaps the Image sprite on the same GameObject: pressed on pointer down, released on pointer up,
 * then back to idle once 0.15 s of frame time has passed.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

//кнопка со спрайтами трёх состояний: обычное, нажатое, отпущенное (затем снова обычное)
public class Button3States : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
{
    public Sprite IdleState;
    public Sprite PressedState;
    public Sprite ReleasedState;

    private float ReleasedTimer;

    public void OnPointerDown(PointerEventData eventData)
    {
        SetSprite(PressedState);
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        ReleasedTimer = 0.15f;
        SetSprite(ReleasedState);
    }

    void Update()
    {
        if (ReleasedTimer > 0f)
        {
            ReleasedTimer -= Time.deltaTime;

            if (ReleasedTimer <= 0f)
            {
                SetSprite(IdleState);
            }
        }
    }

    void SetSprite(Sprite _sprite)
    {
        // Needs an Image component on this GameObject; GetComponent runs on every change.
        gameObject.GetComponent<Image>().sprite = _sprite;
    }
}
