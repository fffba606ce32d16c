/// <summary>
/// One decoded sensor packet of the spinner; a struct, so it reads zeros before the first packet.
/// </summary>
public struct VellaraData {
	public double[] Acceleration_mG;
	public uint Revolutions;
	public int[] AngularRate_mdps;
	public ushort SpinCount;
	public ushort NotUsed;
	public short deviceAngle;
	public string orientation;
	public int spinDirection;
	public uint RPMCount;
}
