using System.Collections.Generic;

namespace SignPDF;

/// <summary>
/// Fichero asociado a un registro. Id identifica el documento, Name es el
/// texto que se muestra al usuario en el desplegable y Pages puede venir
/// vacia.
/// </summary>
public sealed record ImpactDoc(string Id, string Name, List<int> Pages);
