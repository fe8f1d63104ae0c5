// Stand-in for the test build only: the real StlModel (src/Models/Cam/StlModel.cs) holds WPF
// Media3D points, which this net10.0 project cannot load. CamOperations.cs names StlModel only as
// the type of the 3D and rotary operations' Stl property, so an empty class lets the mill
// operations link here; the 3D parts that read the mesh stay out of this project.
namespace CncController.Models.Cam;

public sealed class StlModel { }
