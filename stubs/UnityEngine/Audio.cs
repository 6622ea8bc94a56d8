// Stand-in for UnityEngine.AudioSource, AudioClip and UnityEngine.Audio.AudioMixer/AudioMixerGroup: settings are kept, no sound is played.
using System.Collections.Generic;

namespace UnityEngine
{
	/// <summary>
	/// Audio types that keep the settings assigned to them but play nothing; AudioMixer only stores
	/// the floats set on it.
	/// </summary>
	public enum AudioRolloffMode { Logarithmic, Linear, Custom }

	public class AudioClip : Object
	{
		public int samples { get; private set; }
		public int channels { get; private set; } = 1;
		public int frequency { get; private set; } = 44100;
		public float length => frequency > 0 ? (float)samples / frequency : 0f;

		public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
			=> new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
	}

	/// <summary>Plays nothing: isPlaying stays false.</summary>
	public class AudioSource : Behaviour
	{
		public AudioClip clip;
		public float volume = 1f;
		public float pitch = 1f;
		public bool mute;
		public bool loop;
		public bool playOnAwake = true;
		public float spatialBlend;
		public AudioRolloffMode rolloffMode = AudioRolloffMode.Logarithmic;
		public float minDistance = 1f;
		public float maxDistance = 500f;
		public float dopplerLevel = 1f;
		public int priority = 128;
		public Audio.AudioMixerGroup outputAudioMixerGroup;

		/// <summary>
		/// Stays false after Play too, while Unity reports true as long as a clip is playing.
		/// </summary>
		public bool isPlaying => false;
		public float time { get; set; }

		public void Play() { }
		public void Stop() { }
		public void Pause() { }
		public void UnPause() { }
		public void PlayOneShot(AudioClip clip) { }
		public void PlayOneShot(AudioClip clip, float volumeScale) { }
	}
}

namespace UnityEngine.Audio
{
	/// <summary>Keeps the exposed parameters that SetFloat sets.</summary>
	public class AudioMixer : Object
	{
		readonly Dictionary<string, float> parameters = new Dictionary<string, float>();

		public bool SetFloat(string name, float value) { parameters[name] = value; return true; }
		public bool GetFloat(string name, out float value) => parameters.TryGetValue(name, out value);
		public bool ClearFloat(string name) => parameters.Remove(name);
	}

	public class AudioMixerGroup : Object
	{
		public AudioMixer audioMixer;
	}
}
