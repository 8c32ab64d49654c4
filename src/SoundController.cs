/*
 * Plays game sounds through a single AudioSource created in Init, using the GameSoundE value as an
 * index into Clips. SoundC forwards to the instance that Init registered, so Init must run before
 * any Play call.
 */
using UnityEngine;

public class SoundController : MonoBehaviour
{
    public static SoundController instance = null;
    
    public AudioClip[] Clips;
    
    private AudioSource AudiosS;
    
    
    
    public void Init()
    {
        instance = this;
        
        AudiosS  = gameObject.AddComponent<AudioSource>();
        AudiosS.loop = false;
        AudiosS.volume = 1.0f;
    }



    public void PlaySound(GameSoundE _sound)
    {
        AudiosS.clip = Clips[(int)_sound];
        AudiosS.Play();
    }
    
    
    
    public void UpdateSoundStatesFromSettings(bool _sounds_enabled)
    {
        // Turning sounds off sets the volume to zero, while playback itself keeps running.
        AudiosS.volume = _sounds_enabled ? 1.0f : 0.0f;
    }
}

public static class SoundC
{
    public static void Play(GameSoundE _sound)
    {
        SoundController.instance.PlaySound(_sound);
    }
}
