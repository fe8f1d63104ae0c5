/*
 * Immutable record holding one 3D pick: hit point, face, ray and flags.
 */
using System.Windows.Media.Media3D;

namespace CncController.Controls;

/// <summary>
/// When omitted, EdgeId defaults to -1 and MeshHit to true.
/// </summary>
public sealed record Brep3DPick(
    Point3D Hit, int FaceId, Point3D RayOrigin, Vector3D RayDir, bool Additive,
    int EdgeId = -1, bool MeshHit = true);
