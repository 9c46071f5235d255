using Godot;

namespace LORNEREX.Client.World;

/// <summary>
/// MultiMesh の値バッファ組み立て。
/// レイアウト: stride=16 floats（変換 3 行×4 + custom RGBA）。
/// </summary>
public static class MultiMeshUtil
{
	/// <summary>
	/// Float count per instance: twelve for the 3×4 transform rows plus four custom values,
	/// matching Create's Transform3D format with custom data on and colors off.
	/// </summary>
	public const int Stride = 16;

	/// <summary>
	/// MultiMesh を生成する（Transform3D、custom_data ON、colors OFF）。
	/// 値バッファの組み立ては呼び出し側で行う。
	/// </summary>
	public static MultiMesh Create(Mesh mesh, int count)
	{
		return new MultiMesh
		{
			TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
			UseCustomData = true,
			UseColors = false,
			Mesh = mesh,
			InstanceCount = count,
		};
	}

	/// <summary>
	/// 1 インスタンス分を buf の i 番へ書き込む（16 floats: T[3 行×4] + custom[4]）。
	/// 各行は (bx, by, bz, origin) の同じ成分を並べる。
	/// </summary>
	public static void Write(float[] buf, int i, Vector3 bx, Vector3 by, Vector3 bz, Vector3 o, Color custom)
	{
		// Each row holds one component of the three basis columns followed by that component of
		// the origin.
		int a = i * Stride;
		buf[a + 0] = bx.X; buf[a + 1] = by.X; buf[a + 2] = bz.X; buf[a + 3] = o.X;
		buf[a + 4] = bx.Y; buf[a + 5] = by.Y; buf[a + 6] = bz.Y; buf[a + 7] = o.Y;
		buf[a + 8] = bx.Z; buf[a + 9] = by.Z; buf[a + 10] = bz.Z; buf[a + 11] = o.Z;
		buf[a + 12] = custom.R; buf[a + 13] = custom.G; buf[a + 14] = custom.B; buf[a + 15] = custom.A;
	}

	/// <summary>
	/// Y 軸回転（yaw）+ 軸ごとのスケール。
	/// </summary>
	public static void WriteYawScale(float[] buf, int i, Vector3 origin, float yaw, Vector3 scale, Color custom)
	{
		float cs = Mathf.Cos(yaw);
		float sn = Mathf.Sin(yaw);
		// Scale is applied per column, so the yaw rotation stays about the vertical axis and Y
		// scale never mixes into X or Z.
		Write(buf, i,
			new Vector3(cs, 0f, -sn) * scale.X,
			new Vector3(0f, scale.Y, 0f),
			new Vector3(sn, 0f, cs) * scale.Z,
			origin, custom);
	}
}
