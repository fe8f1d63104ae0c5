using System.Linq;

namespace CncController.Models.Cad;

/// <summary>
/// Superclase de todas las constraints.
/// Autonumera Id.
/// </summary>
public abstract class CadConstraint
{
    /// <summary>
    /// The counter is shared by every constraint subclass, so ids are unique across types;
    /// numbering starts at 1, never 0.
    /// </summary>
    private static int _nextId = 0;
    /// <summary>
    /// Assigned once at construction and not reset, so ids keep growing for the life of the
    /// process.
    /// </summary>
    public int Id { get; } = ++_nextId;

    /// <summary>Error residual. 0 = satisfecha.</summary>
    public abstract double GetError(System.Collections.Generic.IReadOnlyList<CadEntity> entities);

    /// <summary>Mueve geometría para satisfacer la constraint.</summary>
    public abstract void Apply(System.Collections.Generic.IReadOnlyList<CadEntity> entities);

    /// <summary>Tipo de constraint para display.</summary>
    public abstract ConstraintType Type { get; }

    /// <summary>Texto del icono badge.</summary>
    public abstract string Label { get; }

    /// <summary>
    /// Posición donde dibujar el icono badge.
    /// </summary>
    public abstract CadPoint GetDisplayPosition(
        System.Collections.Generic.IReadOnlyList<CadEntity> entities);

    // Helper estático para encontrar una entidad por Id en la lista.
    protected static CadEntity? Find(System.Collections.Generic.IReadOnlyList<CadEntity> entities, int id)
        => entities.FirstOrDefault(e => e.Id == id);
}
