/*
 * Immutable result of a history import: counts of added and updated matches, plus warnings.
 */
namespace Contador.Engine;
public sealed record HistoryImportResult(int Added,int Updated,IReadOnlyList<string> Warnings)
{
    public string Summary => Added+Updated==0?"":$"Historial recuperado: {Added} partidas incorporadas y {Updated} actualizadas.";
}
