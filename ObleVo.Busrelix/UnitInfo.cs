namespace ObleVo.Busrelix;

/// <summary>Unit mapping: name, unit and scale factor.</summary>
public sealed record UnitInfo(
    string Name, string Unit, decimal Scale = 1m, bool Known = true, string? Special = null);
