using System.Linq;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;

/// <summary>
/// Plays the shuffled soundtrack with a gap between tracks, picks weather ambience, and turns
/// slider positions into mixer levels.
/// </summary>
public class SoundController : MonoBehaviour
{
    [SerializeField]
    private SoundDatabase allSounds;
    public AudioMixer mixer;

    public Slider sfxVolSlider;
    public Slider musicVolSlider;
    public AudioSource musicSource;
    public AudioSource ambienceSource;

    public AudioClip[] soundtrack;

    private int currSoundtrack = 0;
	private float currTime = 1f;
	private const float timeBetweenSoundtracks = 1f;

	/// <summary>
	/// Applies shared 3D settings to a source: full volume within 5 units, fading linearly to 12.
	/// </summary>
	public static void AudioSettings(AudioSource audioSource)
	{
		/* Settings for each audio source using sound */
		audioSource.rolloffMode = AudioRolloffMode.Linear;  /* Sound fades linearly dependent on
                                                              * distance from the listener (camera)
															  */
		audioSource.spatialBlend = 1.0f;    /* Absolute 3D Sound, not 2D, and not a mix. Dependent on
                                             * distance with pan */
		audioSource.dopplerLevel = 0.0f;    /* Doppler effect specifies how much the Doppler effect
                                             * will be apparent on the audio source. Camera uses
                                             * effect so lower it */
		audioSource.maxDistance = 12.0f;    /* Objects really far away up to 12.0f units are still
                                             * heard at low volume */
		audioSource.minDistance = 5.0f;     /* Sounds within 5.0f units have full volume */
	}

    void PlayNext()
    {
        // The index is advanced after playing; Update resets and reshuffles once it passes the
        // end.
        musicSource.clip = soundtrack[currSoundtrack];
        musicSource.Play();
        currSoundtrack++;
    }

    void ShuffleSoundtrack()
    {
        System.Random rnd = new System.Random();

        // Sorting by random keys gives a new order on every pass through the list.
        AudioClip[] shuffled = soundtrack.OrderBy(x => rnd.Next()).ToArray();

        soundtrack = shuffled;
    }


    void Awake()
    {
        if (allSounds != null)
        {
            SoundStore.LoadSounds(allSounds);
            allSounds = null;
        }
    }

    void Start()
    {
        if (soundtrack != null)
        {
            if (soundtrack.Length > 0)
            {
                ShuffleSoundtrack();
                PlayNext();
            }
        }
        sfxVolSlider.value = PlayerPrefs.GetFloat("SfxVolume", 0.5f);
        musicVolSlider.value = PlayerPrefs.GetFloat("MusicVolume", 0.5f);

        OnSfxVolChange(sfxVolSlider);
        OnMusicVolChange(musicVolSlider);
    }

    // Update is called once per frame
    void Update()
    {
        if (soundtrack == null)
        {
            return;
        }
        else if(soundtrack.Length == 0)
        {
            return;
        }
        
        

		// A finished track waits timeBetweenSoundtracks (1 second) before the next starts.
		// currTime starts at 1, so the first wait is the same.
		if (!musicSource.isPlaying)
        {
			currTime -= Time.deltaTime;
			if (currTime <= 0f)
			{
				currTime = timeBetweenSoundtracks;
				if (currSoundtrack >= soundtrack.Length)
				{
					currSoundtrack = 0;
					ShuffleSoundtrack();
				}
				PlayNext();
			}
		}

        if (ambienceSource && (!ambienceSource.isPlaying))
        {
            // Ambience starts only once World.me exists, taking a random clip for its current
            // weather.
            if (World.me != null)
            {
                ambienceSource.clip = SoundStore.ambience[World.me.Weather][
                    UnityEngine.Random.Range(0, SoundStore.ambience[World.me.Weather].Length)];
                ambienceSource.Play();
            }
        }
    }

    public void OnSfxVolChange(Slider slider)
    {
        // Maps the linear slider to decibels: 0.5 gives about -6 dB and 1 gives 0 dB. A value of 0
        // gives log10(0), which is negative infinity. UI sounds follow the effects volume.
        float newValue = (float)(Mathf.Log10(slider.value) * 20);
        mixer.SetFloat("SfxVolume", newValue);
        mixer.SetFloat("UIVolume", newValue);
        PlayerPrefs.SetFloat("SfxVolume", slider.value);
    }

    public void OnMusicVolChange(Slider slider)
    {
        float newValue = (float)(Mathf.Log10(slider.value) * 20);
        mixer.SetFloat("MusicVolume", newValue);
        PlayerPrefs.SetFloat("MusicVolume", slider.value);
    }
}
