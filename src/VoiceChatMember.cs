/*
 * Plays Steam voice chat for one remote member. Compressed packets go to OnVoiceDataReceived, are
 * decompressed at 11025 Hz, and are written into a circular buffer. A streaming AudioClip's read
 * callback then pulls samples from that buffer as Unity needs them. The playing state depends on
 * both the per-member flag and the global GameEngine setting, and Update rebuilds the audio source
 * if it has stopped while the member is active.
 */
using UnityEngine;
using Steamworks;

public class VoiceChatMember : MonoBehaviour
{
	public const uint VOICE_OUTPUT_SAMPLE_RATE = 11025;
	public const uint BYTES_PER_SAMPLE = 2;
	public AudioSource voiceAudioSource;

	public EP2PSessionError lastError;
	public CSteamID clientID;
	public bool audioSourceEnabled;
	private bool memberAudioEnabled;
	public bool isMemberActive;
	protected float LastTimeTalked;
	public const int FREQUENCY = 11000;

	public bool isTalking
	{
		get
		{
			// Reports talking for 0.25 s after the last received or sent voice. Awake's start
			// value of -100 keeps it false until then.
			return LastTimeTalked + 0.25f > Time.unscaledTime;
		}
	}

	private CircularBuffer.VoiceAudioStream voiceAudioStream;
	private AudioClip voiceClip;
	private int audioClipPosition;
	/// <summary>
	/// Scratch buffer for decompression, sized in SetupAudioSource to 22050 bytes: 11025 samples ×
	/// 2 bytes, one second of mono audio.
	/// </summary>
	private byte[] uncompressedVoice;

	void Awake()
	{
		LastTimeTalked = -100;
		SetupAudioSource();
	}

	public void SetupAudioSource()
	{
		//
		// Create an uncompressed voice buffer
		//
		uncompressedVoice = new byte[22050];
		
		voiceAudioStream = new CircularBuffer.VoiceAudioStream( 1024 * 10 );

		if (voiceAudioSource == null)
			voiceAudioSource = gameObject.AddComponent<AudioSource>();

		// Stops and destroys any earlier clip before making a new one, so repeated setups do not
		// pile up orphaned clips.
		if (voiceAudioSource.clip != null)
		{
			voiceAudioSource.Stop();
			DestroyImmediate(voiceAudioSource.clip);
			voiceAudioSource.clip = null;
			voiceAudioSource.spatialBlend = 0;
		}

		// An int.MaxValue length plus streaming mode lets the clip play on and on, with samples
		// supplied only through the callbacks.
		AudioClip clip = AudioClip.Create(
			"voicechatclip",
			int.MaxValue,
			1,
			(int)VOICE_OUTPUT_SAMPLE_RATE,
			true,
			OnPCMReadCallback,
			OnPCMPositionCallback
		);

		voiceAudioSource.volume=0;
		voiceAudioSource.clip = clip;
		voiceAudioSource.Play();

		//
		// Start muted, wait a moment and then turn the volume up
		//
		StartCoroutine( SetVolume() );
	}

	System.Collections.IEnumerator SetVolume()
	{
		yield return null;

		//
		// Wait for a while after starting it
		//
		yield return new WaitForSeconds( 0.5f );

		//
		// Safe set, if we have already stopped, don't bother now.
		//
		if (voiceAudioSource != null)
		{
			voiceAudioSource.volume=1;
		}
	}

	void OnPCMPositionCallback( int newpos)
	{
		audioClipPosition = newpos;
	}

	/// <summary>
	/// Anything the circular buffer cannot supply is zeroed, so gaps in speech play as silence
	/// rather than stale samples.
	/// </summary>
	void OnPCMReadCallback( float[] data )
	{
		//
		// Read from our circular buffer
		//
		var readBytes = voiceAudioStream.Read( data, 0, data.Length );

		//
		// Zero out any remaining data
		//
		for ( int i = readBytes; i < data.Length; i++ )
			data[i] = 0;
	}

	/// <summary>
	/// Warns but still rebinds when the slot is already active; the per-member enable flag and the
	/// source flag both start from allowSpeak.
	/// </summary>
	public void Configure(CSteamID steamID, bool allowSpeak = true, bool active = true)
	{
		if (isMemberActive)
		{
			Debug.LogWarning("!!! Hijacking active steamID !!!");
		}
		clientID = steamID;
		lastError = EP2PSessionError.k_EP2PSessionErrorTimeout;
		audioSourceEnabled = memberAudioEnabled = allowSpeak;
		isMemberActive = active;
	}

	public void Cleanup()
	{
		clientID = new CSteamID(0);
		isMemberActive = false;
	}

	void Update()
	{
		// Restarts playback if the source stopped while it should be audible.
		if( isMemberActive && audioSourceEnabled && !voiceAudioSource.isPlaying){
			SetupAudioSource();
		}
	}

	public void OnVoiceDataReceived(byte[] compressedData, uint bytesWritten)
	{
		//
		// Decompress
		//
		uint nBytesWritten = 0;
		EVoiceResult ret = SteamUser.DecompressVoice(
			compressedData,
			bytesWritten,
			uncompressedVoice,
			(uint)uncompressedVoice.Length,
			out nBytesWritten,
			VOICE_OUTPUT_SAMPLE_RATE
		);

		// Only successful, non-empty decompressions reach the buffer and refresh the talking
		// timestamp.
		if (ret == EVoiceResult.k_EVoiceResultOK && nBytesWritten > 0)
		{
			LastTimeTalked = Time.unscaledTime;
			AddVoiceData(uncompressedVoice, nBytesWritten);
		}
	}

	private void AddVoiceData(byte[] uncompressedVoice, uint uncompressedBytes)
	{
		if (uncompressedBytes > 0)
		{
			LastTimeTalked = Time.unscaledTime;

			voiceAudioStream.WriteBytes( uncompressedVoice, 0, (int)uncompressedBytes);
		}
	}

	public void OnRecordedVoiceSended()
	{
		LastTimeTalked = Time.unscaledTime;
	}

	/// <summary>
	/// Enable or disable the audio source based on options
	/// </summary>
	public void UpdateAudioEnabled()
	{
		SetAudioEnabled(memberAudioEnabled);
	}

	public void SetAudioEnabled(bool voiceChatEnabled)
	{
		// The global setting overrides the per-member flag; the flag is kept for UpdateAudioEnabled.
		memberAudioEnabled = voiceChatEnabled;
		voiceChatEnabled = voiceChatEnabled && GameEngine.Instance.VoiceChatEnabled;

		// With no change the existing clip is kept; otherwise enabling rebuilds the source and
		// disabling tears the clip down.
		if (audioSourceEnabled == voiceChatEnabled)
		{
			return;
		}
		audioSourceEnabled = voiceChatEnabled;

		if ( voiceChatEnabled )
		{
			SetupAudioSource();
			return;
		}

		if (voiceAudioSource == null)
			voiceAudioSource = gameObject.AddComponent<AudioSource>();

		if (voiceAudioSource.clip != null)
		{
			voiceAudioSource.Stop();
			DestroyImmediate(voiceAudioSource.clip);
			voiceAudioSource.clip = null;
		}
	}
}
