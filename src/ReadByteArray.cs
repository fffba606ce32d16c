/*
 * Decodes one sensor packet into a VellaraData and estimates the spin speed. fromBytes reads
 * fields at fixed offsets, scales the accelerometer and gyro values down by 1000, and derives
 * tilt, orientation and spin direction. For RPM it uses the gyro Z rate when that is below 2000 in
 * magnitude, and otherwise the change in revolution count over time. The static fields carry the
 * last read time, the last count and two averaging queues between calls, and the gyro path resets
 * them, so results depend on the order of packets.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;

public static class ReadByteArray
{
			/// <summary>
			/// Needs at least 32 bytes, since the last field is read at offset 30, or BitConverter
			/// throws; values are read in the machine's byte order.
			/// </summary>
			public static VellaraData fromBytes (byte[] array)
	{
				VellaraData RetVal;
		RetVal = new VellaraData ();


		// Revolution Counter
		UInt32 revolutions = BitConverter.ToUInt32(array, 0);
		
		// Accelerometer
		double[] acc = new double[] {NormalizeAcceleration(BitConverter.ToInt32(array, 4)), NormalizeAcceleration(BitConverter.ToInt32(array, 8)), NormalizeAcceleration(BitConverter.ToInt32(array, 12))};
		
		// Gyro
		Int32 gyroX = NormalizeGyro(BitConverter.ToInt32(array, 16));
		Int32 gyroY = NormalizeGyro(BitConverter.ToInt32(array, 20));
		Int32 gyroZ = NormalizeGyro(BitConverter.ToInt32(array, 24));
		int[] gyro = new int[] {gyroX, gyroY, gyroZ};

		UInt16 spinCount = BitConverter.ToUInt16(array, 28);
		
		UInt16 notUsed = BitConverter.ToUInt16(array, 30);

		short deviceAngle = GetAngleFromAccelerometerZ(acc[2]);	
		string orientation = GetOrientationFromDeviceAngle(deviceAngle);
		
		

		// Get spin direction and count
		int spinDirection = GetSpinDirectionFromGyroZ(gyroZ);
		
		// Get RPM
		uint rpm = 0;
		// The bounds are exclusive: a gyroZ of exactly 2000 or -2000 uses the revolution counter.
		if(gyroZ > -(2000) && gyroZ <  (2000))
		{
			rpm = GetRPMFromGyroZ(gyroZ);
		}
		else
		{
			rpm = GetRPMDataFromCurrentRevCount(revolutions);
		}
		
		RetVal.Acceleration_mG = acc;
		RetVal.Revolutions = revolutions;
		RetVal.AngularRate_mdps = gyro;
		RetVal.SpinCount = spinCount;
		RetVal.NotUsed = notUsed;
		RetVal.deviceAngle = deviceAngle;
		RetVal.orientation = orientation;
		RetVal.spinDirection = spinDirection;
		RetVal.RPMCount = rpm;

		return RetVal;
		
    }

	private static double NormalizeAcceleration(Int32 value)
	{
			return value / 1000.0;
	}


	/// <summary>
	/// Integer division truncates toward zero, e.g. 1999 becomes 1 and -999 becomes 0.
	/// </summary>
	private static Int32 NormalizeGyro(Int32 value)
	{
		return value / 1000;
	}

	/// <summary>
	/// Rounds to the nearest whole number and clamps, so the result is only -1, 0 or 1; e.g. 0.7
	/// gives 1 and 0.4 gives 0.
	/// </summary>
	private static short GetAngleFromAccelerometerZ(double accZ)
	{
		accZ = Mathf.Round((float)accZ);
		if (accZ>1.0) {
			accZ = 1.0;		
		}

		if (accZ<-1.0) {
			accZ = -1.0;
		}			

		return (Convert.ToInt16(accZ));
	}


	private static string GetOrientationFromDeviceAngle(short angle)
	{
		// Only a positive angle counts as facing down; 0 and -1 both give facing up.
		if (angle > 0) {
			return "facingDown";
		}
		return "facingUp";
		
	}

	private static int GetSpinDirectionFromGyroZ(int gyroZ)
	{
		// Rates from -9 to 9 count as no spin.
		if (gyroZ >= 10)
		{
			return 1;
		}
		if (gyroZ <= -10)
		{
			return -1;
		}
		return 0;
		
	}


	private static uint GetRPMFromGyroZ(int gyroZ)
	{
		LastReadDate = DateTime.Now;
		// Divides by 360 and multiplies by 60, e.g. 1200 gives 200; the sign is dropped because
		// direction is reported separately.
		var rpmZ = (( ((double)gyroZ) / 360) *60.0);
		var proposedrealrpm = (uint)  Math.Abs(rpmZ);
		// The gyro path clears the revolution count and the averaging queues, so the revolution
		// path starts afresh when the spin speeds up again.
		ResetRPMValue();
		return proposedrealrpm;
	}



	
	/// <summary>
	/// Shared by every call and by both RPM paths.
	/// </summary>
	static System.DateTime LastReadDate = System.DateTime.Now;
	static uint LastRevCount = 0;
	
	
	static Queue<double> TimeDiffArray = new Queue<double>();
	static Queue<int> RPMArray = new Queue<int>();
	
	private static uint GetRPMDataFromCurrentRevCount(uint revs)
	{
		int realrpm = 0;
		
		DateTime Now = System.DateTime.Now;
		TimeSpan diff = Now.Subtract(LastReadDate);
		double timeDiff = diff.TotalSeconds;
		LastReadDate = Now;
		
		uint lrevs = LastRevCount;
		
		// The first reading after a reset, or after the counter goes backwards, only stores the
		// count and returns 0.
		if (lrevs>0 && revs >= lrevs) {
			
			
			
			TimeDiffArray.Enqueue(timeDiff);
			
			// Keeps the last 24 intervals for a moving average.
			if (TimeDiffArray.Count > 24) { TimeDiffArray.Dequeue(); }
			
			double totalTime = 0;
			foreach (var val in TimeDiffArray) {
				totalTime+=val;
			}
			
			double averageTimeDifference = totalTime / TimeDiffArray.Count;
			
			double secondsInverse = 0;
			// A zero average leaves the inverse at 0, so the rpm sample is 0 instead of infinite.
			if (averageTimeDifference>0) {
				
				secondsInverse = 1 / averageTimeDifference;
				
			}
			
			// The counter has not gone backwards, so the difference is never negative.
			int revDiff = (int) (revs-lrevs);
			
			// Revolutions per second times 60: 2 revs at 0.5 s average gives 240.
			int rpm = (int)(revDiff * secondsInverse * 60);
			
			
			
			
			RPMArray.Enqueue(rpm);
			
			// Averages the last 20 rpm samples; integer division truncates the mean.
			if (RPMArray.Count > 20) { RPMArray.Dequeue(); }
			
			foreach (var val in RPMArray) {
				realrpm+=val;
			}
			
			realrpm /= RPMArray.Count;
			
		}
		
		LastRevCount = revs;
		
		return (uint) realrpm;
	}

	private static void ResetRPMValue() {
		LastRevCount = 0;
		RPMArray.Clear();
		TimeDiffArray.Clear();
	}

}
