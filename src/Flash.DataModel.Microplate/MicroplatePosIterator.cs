using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Flash.DataModel.Microplate;

/// <summary>
/// The imaging targets of a plate in imaging order, from a target on (the one a run stopped at): well by well along
/// the plate's imaging direction (rows or columns), each well's sections row by row.
/// </summary>
public sealed class MicroplatePosIterator : IEnumerable<MicroplatePos>
{
    private readonly IMicroplateReference _reference;
    private readonly MicroplatePos _startPos;
    private MicroplatePos _current;

    public MicroplatePosIterator(IMicroplateReference reference, MicroplatePos startPos)
    {
        _reference = reference;
        _startPos = startPos;
    }

    /// <summary>
    /// The number of the well of the current target (its well number on the plate).
    /// </summary>
    public int GetWellIndex() => _reference.GetWellNumber(_current);

    /// <summary>
    /// The current target is the last section of its well: the well is imaged.
    /// </summary>
    public bool IsLastSecOfWell() =>
        _current.SectionRow == _reference.RowDefinition.Sections - 1 && _current.SectionCol == _reference.ColDefinition.Sections - 1;

    public IEnumerator<MicroplatePos> GetEnumerator()
    {
        foreach (var pos in AllTargets().SkipWhile(p => !p.Equals(_startPos)))
        {
            _current = pos;
            yield return pos;
        }
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    private IEnumerable<MicroplatePos> AllTargets()
    {
        int rows = _reference.RowDefinition.Count;
        int cols = _reference.ColDefinition.Count;
        var wells = _reference.ImagingDirection == ImagingDirection.COLUMN
            ? Enumerable.Range(0, cols).SelectMany(col => Enumerable.Range(0, rows).Select(row => (row, col)))
            : Enumerable.Range(0, rows).SelectMany(row => Enumerable.Range(0, cols).Select(col => (row, col)));

        foreach (var (row, col) in wells)
        {
            for (int sectionRow = 0; sectionRow < _reference.RowDefinition.Sections; sectionRow++)
            {
                for (int sectionCol = 0; sectionCol < _reference.ColDefinition.Sections; sectionCol++)
                {
                    yield return new MicroplatePos(row, col, sectionRow, sectionCol);
                }
            }
        }
    }
}
