/*
 * Translates the source data column types into OData EDM primitive kinds for use in EDM models.
 * Scalar types map one to one, while the object-like types and any unlisted enum value throw
 * InvalidOperationException instead of returning a fallback kind.
 */
using Microsoft.OData.Edm;
using System;
using SourceDataType = ElnoVel.SourceData.Definition.DataContainerDataType;

namespace ElnoVel.SourceData.Web.Extensions
{
    public static class DataContainerDataTypeExtensions
    {
        public static EdmPrimitiveTypeKind ToEdmPrimitiveTypeKind(this SourceDataType dataContainerDataType)
        {
            switch (dataContainerDataType)
            {
                // Float becomes Double, Int becomes Int64 and DateTime becomes DateTimeOffset,
                // rather than same-named EDM kinds.
                case SourceDataType.Float:
                    return EdmPrimitiveTypeKind.Double;
                case SourceDataType.Int:
                    return EdmPrimitiveTypeKind.Int64;
                case SourceDataType.Bool:
                    return EdmPrimitiveTypeKind.Boolean;
                case SourceDataType.DateTime:
                    return EdmPrimitiveTypeKind.DateTimeOffset;
                case SourceDataType.Date:
                    return EdmPrimitiveTypeKind.Date;
                case SourceDataType.String:
                    return EdmPrimitiveTypeKind.String;
                case SourceDataType.Decimal:
                    return EdmPrimitiveTypeKind.Decimal;

                // Object and DbObject have no primitive EDM counterpart, so callers must handle
                // them before converting.
                case SourceDataType.Object:
                case SourceDataType.DbObject:
                    throw new InvalidOperationException($"The dataContainerDataType={dataContainerDataType} cannot be converted to {nameof(EdmPrimitiveTypeKind)}");

                default:
                    throw new InvalidOperationException($"Unexpected dataContainerDataType={dataContainerDataType}");
            }
        }
    }
}
