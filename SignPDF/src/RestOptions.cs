namespace SignPDF;

/// <summary>
/// Opciones de autocolocacion para Restante: caja destino, texto, paginas,
/// filtro de relleno y modo de fecha.
/// </summary>
public sealed class RestOptions
{
    /// <summary>Caja destino.</summary>
    public int Slot { get; init; }

    /// <summary>Texto a colocar.</summary>
    public string Text { get; init; } = "";

    /// <summary>
    /// Paginas a las que asignar.
    /// </summary>
    public string Pages { get; init; } = "";

    /// <summary>Filtro de relleno.</summary>
    public RestFilter Filter { get; init; }

    /// <summary>
    /// Modo de fecha.
    /// </summary>
    public RestDate DateMode { get; init; }

    /// <summary>
    /// Fecha fija.
    /// </summary>
    public string FixedDate { get; init; } = "";
}
