using System;
using System.Data;

using Dapper;

namespace Argus.Node.Storage;

/// <summary>
/// Dapper type handler that round-trips <see cref="Guid"/> values through SQLite as
/// their canonical hyphenated string form.
/// </summary>
public sealed class GuidTypeHandler : SqlMapper.TypeHandler<Guid>
{
    public override Guid Parse(object value)
    {
        // Reads the stored hyphenated text back; a column holding anything else makes Guid.Parse
        // throw.
        return Guid.Parse((string)value);
    }

    public override void SetValue(IDbDataParameter parameter, Guid value)
    {
        parameter.DbType = DbType.String;
        parameter.Value = value.ToString();
    }
}
