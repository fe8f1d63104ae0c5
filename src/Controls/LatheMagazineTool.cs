/*
 * Pairs a lathe tool definition with its X and Z offsets.
 */
using CncController.Models.Cam;

namespace CncController.Controls;

public sealed record LatheMagazineTool(LatheToolDefinition Tool, double OffsetX, double OffsetZ);
