using UnityEngine;
using System;
using System.IO;

public class RecordAudio : MonoBehaviour {

	private int headerSize = 44; //default for uncompressed wav
	private int outputRate = 44100;
	private int bufferSize;
	private int numBuffers;
	
	private string fileName;
	
	private bool recOutput;
	private bool recMic;
	private int recordNum;
	FileStream fileStream;

	void Awake () 
	{
		// The target is in the app's writable data folder, opened directly with FileStream.
		fileName = Application.persistentDataPath + "/recTest.wav";
		print (fileName);
		AudioConfiguration config = AudioSettings.GetConfiguration();
		// Forcing the output rate to 44100 keeps the WAV header's rate matched to the samples
		// written.
		config.sampleRate = outputRate;
		AudioSettings.Reset(config);
	}
	
	void Start()
	{	
	}
	
	void Update()
	{
		if (Input.GetKeyDown("r"))
		{
			Record(true);
		}

	}

	public void Record(bool mic)
	{
		// Toggled on every call, for mic and output alike, so start and stop calls must pair up.
		MusicPlayer.instance.recording = !MusicPlayer.instance.recording;
		if (mic) {
			recMic = !recMic;
			//to start, to stop
			if (recMic) {
			print ("start record");
				MusicPlayer.instance.audioSource.clip = null;
				// Loops a 60-second buffer, so recordings longer than that wrap around.
				MusicPlayer.instance.audioSource.clip = Microphone.Start(null, true, 60, outputRate);
			} else {
				print ("end record");
				recordNum++;
				CreateTrackMic (MusicPlayer.instance.audioSource.clip);
			}

			
		} else {
			recOutput = !recOutput;
			if(recOutput){
				StartWriting (fileName);
				print ("rec");
				
			}
			else {
				recordNum++;
				lock (this) {
					WriteHeader ();
				}
				print ("rec stop");
			}
		}
	}
	private void StartWriting(string name)
	{
		fileStream = new FileStream(name, FileMode.Create);
		// A 44-byte zero placeholder; WriteHeader fills it in once the final length is known.
		byte emptyByte = new byte();
		
		for(int i = 0; i < headerSize; i++)
		{
			fileStream.WriteByte(emptyByte);
		}
	}
	/// <summary>
	/// Runs on the audio thread for each buffer of interleaved samples.
	/// </summary>
	void OnAudioFilterRead (float[] data, int channels)
	{
		
		// Locked so that stopping never rewrites or closes the file in the middle of a buffer.
		lock (this) {
			if (recOutput) {
				ConvertAndWrite(data);
			}
		}
	}
	private void ConvertAndWrite (float[] dataSource)
	{
		
		short[] intData = new short[dataSource.Length];
		
		//converting in 2 steps : float[] to Int16[], //then Int16[] to Byte[]
		
		byte[] bytesData = new byte[dataSource.Length * 2];
		//bytesData array is twice the size of
		//dataSource array because a float converted in Int16 is 2 bytes.
		
		int rescaleFactor = 32767; //to convert float to Int16
		
		for (int i = 0; i<dataSource.Length; i++)
		{
			// Samples outside -1..1 are clipped to full scale, since they would overflow Int16.
			intData[i] = Convert.ToInt16(Mathf.Clamp(dataSource[i], -1f, 1f) * rescaleFactor);
			byte[] byteArr = System.BitConverter.GetBytes(intData[i]);
			byteArr.CopyTo(bytesData, i * 2);
		}
		
		fileStream.Write(bytesData, 0, bytesData.Length);
	}
	private void WriteHeader()
	{
		fileStream.Seek(0, SeekOrigin.Begin);
		
		byte[] riff = System.Text.Encoding.UTF8.GetBytes("RIFF");
		fileStream.Write(riff, 0, 4);

		// RIFF size excludes the first 8 bytes; 44-byte header plus 1000 data bytes gives 1036.
		byte[] chunkSize = System.BitConverter.GetBytes(fileStream.Length - 8);
		fileStream.Write(chunkSize, 0, 4);
		
		byte[] wave = System.Text.Encoding.UTF8.GetBytes("WAVE");
		fileStream.Write(wave, 0, 4);
		
		byte[] fmt = System.Text.Encoding.UTF8.GetBytes("fmt ");
		fileStream.Write(fmt, 0, 4);
		
		byte[] subChunk1 = System.BitConverter.GetBytes(16);
		fileStream.Write(subChunk1, 0, 4);
		
		UInt16 channelCount = 2;
		UInt16 audioFormat = 1;
		
		byte[] audioFormatBytes = System.BitConverter.GetBytes(audioFormat);
		fileStream.Write(audioFormatBytes, 0, 2);
		
		byte[] numChannels = System.BitConverter.GetBytes(channelCount);
		fileStream.Write(numChannels, 0, 2);
		
		byte[] sampleRate = System.BitConverter.GetBytes(outputRate);
		fileStream.Write(sampleRate, 0, 4);
		
		// 44100 samples times 2 bytes times 2 channels is 176400 bytes per second.
		byte[] byteRate = System.BitConverter.GetBytes(outputRate * 4); 
		// sampleRate * bytesPerSample*number of channels, here 44100*2*2
		
		fileStream.Write(byteRate, 0, 4);
		
		UInt16 blockAlign = (ushort) (channelCount * 2);
		byte[] blockAlignByte = System.BitConverter.GetBytes(blockAlign);
				fileStream.Write(blockAlignByte, 0, 2);
		
		UInt16 bitDepth = 16;
		byte[] bitsPerSample = System.BitConverter.GetBytes(bitDepth);
		fileStream.Write(bitsPerSample, 0, 2);
		
		byte[] dataString = System.Text.Encoding.UTF8.GetBytes("data");
		fileStream.Write(dataString, 0, 4);

		// Written after the header so Length still covers the full file.
		byte[] subChunk2 = System.BitConverter.GetBytes(fileStream.Length - headerSize);
		fileStream.Write(subChunk2, 0, 4);
		
		fileStream.Close();
		StartCoroutine(MusicPlayer.instance.CreateTrackFromFile(fileName, "Recording " + recordNum.ToString(),"Me"));
	}

	void CreateTrackMic(AudioClip clip)
	{
		

		int micPos = Microphone.GetPosition (null);
		// A position of 0 gives no track, but the microphone still ends.
		if(micPos == 0) {
			Microphone.End(null);
			return;
		}
		Microphone.End(null);
		
		int numSamples = clip.samples; 
		float[] samples = new float[numSamples];
		//get data
		clip.GetData(samples ,0);
		// Keeps only samples up to the write position.
		float[] recordedSamples = new float[micPos];
		System.Array.Copy (samples, recordedSamples, recordedSamples.Length);
		// Mono clip at the output rate, matching the Microphone.Start request.
		AudioClip recordedClip = AudioClip.Create (
			"playRecordClip",
			recordedSamples.Length,
			1,
			outputRate,
			false
			);
		//copy your RAW audio to recordedClip.
		recordedClip.SetData (recordedSamples, 0);
		AudioTrack newTrack = ScriptableObject.CreateInstance<AudioTrack> ();
		newTrack.trackClip = recordedClip;
		newTrack.trackTitle = "Recording " + recordNum.ToString();
		newTrack.trackArtist = " ";
		MusicPlayer.instance.AddSong (newTrack);
	}
}
