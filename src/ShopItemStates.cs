/*
 * Gives a pressable shop item scale feedback and an open action. Pointer down shrinks it to 0.97,
 * and release pops it to 1.02 and starts a 0.15-second timer, after which Update restores normal
 * scale. A click calls the handler set by SetOpenHandler, if one is set.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

public class ShopItemStates : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler
{
    private float ReleasedTimer;
    private Action _handler_for_open;

    public void SetOpenHandler(Action _act)
    {
        _handler_for_open                       = _act;
    }
	
    public void OnPointerDown(PointerEventData eventData)
    {
        PointerDownHandler();
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        PointerUpHandler();
    }
    
    public void OnPointerClick(PointerEventData eventData)
    {
        if (_handler_for_open != null)
        {
            _handler_for_open();                
        }
    }
    
	public void PointerDownHandler() 
	{
		transform.localScale 				= new Vector3(0.97f, 0.97f, 0.97f);
	}
	
	public void PointerUpHandler() 
	{
        ReleasedTimer                       = 0.15f;
		transform.localScale 				= new Vector3(1.02f, 1.02f, 1.02f);
	}

    /// <summary>
    /// Resets the scale, so an item disabled mid-press comes back at normal size.
    /// </summary>
    void OnEnable()
    {
        if (transform != null)
        {
            transform.localScale            = Vector3.one;
        }
    }
	
	private void Update()
	{
		if (ReleasedTimer > 0f) 
		{
			ReleasedTimer 						-= Time.deltaTime;
			
			if (ReleasedTimer <= 0f)
			{
				transform.localScale 			= Vector3.one;
			}
		}
	}
}
