/*
 * Declares two delegate signatures, each mapping one double to another double.
 */
using System.Linq.Expressions;
using Velsavel.Data.Aquaflex;
using Velsavel.Data.Types;

namespace Velsavel.Data
{
    public delegate double TimestampConverter(double value);
    public delegate double ValueUnitConverter(double value);
}
