using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;

namespace ELM.View.Stage;

/// <summary>Named-view presets for the Stage viewport.</summary>
internal static class VoxelCameraControls
{
	/// <summary>Up vector (Y-up) used by all views except Top.</summary>
	public static readonly Vector3D ModelUp = new( 0, 1, 0 );

	public static void Reset( HelixViewport3D vp )
	{
		look( vp, new Vector3D( -1, -0.55, -1 ), ModelUp );
	}

	public static void Front( HelixViewport3D vp )
	{
		look( vp, new Vector3D( 0, 0, -1 ), ModelUp );
	}

	public static void Top( HelixViewport3D vp )
	{
		// Looking straight down is parallel to Y, so Y cannot serve as up; +Z is used instead.
		look( vp, new Vector3D( 0, -1, 0 ), new Vector3D( 0, 0, 1 ) );
	}

	public static void Side( HelixViewport3D vp )
	{
		look( vp, new Vector3D( -1, 0, 0 ), ModelUp );
	}

	// keep the current viewing distance, aim at the origin (Position = -LookDirection); then zoom extents.
	private static void look( HelixViewport3D vp, Vector3D dir, Vector3D up, int ms = 250 )
	{
		var cam = vp?.Camera;
		if ( cam is null )
			return;
		double len = cam.LookDirection.Length;
		// A zero or NaN direction cannot be scaled, so fall back to a distance of 1000.
		if ( double.IsNaN( len ) || len <= 0 )
			len = 1000;
		dir.Normalize();
		// For example, dir (0,0,-1) with len 500 gives LookDirection (0,0,-500) and Position
		// (0,0,500).
		Vector3D look = dir * len;
		cam.LookDirection = look;
		cam.Position = new Point3D( -look.X, -look.Y, -look.Z );
		cam.UpDirection = up;
		vp.ZoomExtents( ms );
	}

	/// <summary>First-show framing of the Stage view (same as Reset, without animation).</summary>
	public static void ApplyInitialView( HelixViewport3D vp )
	{
		// A duration of 0 makes ZoomExtents jump without animating.
		look( vp, new Vector3D( -1, -0.55, -1 ), ModelUp, 0 );
	}
}
