using VELVERO.BrameLia.Server.Domain.Schema;
using Serilog;
using System;
using System.Collections.Generic;

namespace VELVERO.BrameLia.Server.Engine.Datasources.OleDb
{
    /// <summary>
    /// A converter for converting OleDbDataTypes to generic DataTypes and vice versa.
    /// </summary>
    /// <seealso cref="VELVERO.BrameLia.Server.Engine.Datasources.IDatatypeConverter" />
    public class OleDbDataTypeConverter : IDatatypeConverter
    {
        /// <summary>
        /// The logger
        /// </summary>
        private readonly ILogger logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="OleDbDataTypeConverter"/> class.
        /// </summary>
        /// <param name="logger">The logger.</param>
        public OleDbDataTypeConverter(ILogger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// The map
        /// </summary>
        readonly Dictionary<OleDbDataType, DataType> map = new Dictionary<OleDbDataType, DataType>()
        {
            //BOOLEAN
            { OleDbDataType.Boolean, DataType.Boolean },

            //INTEGER
            { OleDbDataType.TinyInt, DataType.Integer8 },
            { OleDbDataType.SmallInt, DataType.Integer16 },
            { OleDbDataType.Integer, DataType.Integer32 },
            { OleDbDataType.BigInt,  DataType.Integer64},

            //UNSIGNED INTEGER
            { OleDbDataType.UnsignedTinyInt, DataType.Integer8 },
            { OleDbDataType.UnsignedSmallInt,  DataType.Integer16},
            { OleDbDataType.UnsignedInteger, DataType.Integer32 },
            { OleDbDataType.UnsignedBigInt,  DataType.Integer64},

            //FIXED POINT / GANZAHLIG
            { OleDbDataType.Currency,  DataType.Decimal},
            { OleDbDataType.Numeric,  DataType.Decimal},

            //REAL / GLEITKOMMAZAHL
            { OleDbDataType.Single,  DataType.Real},
            { OleDbDataType.Double,  DataType.Double},

            //DATE(ONLY)
            { OleDbDataType.Date, DataType.Date },
            { OleDbDataType.DbDate, DataType.Date },

            //TIME(ONLY)
            { OleDbDataType.FileTime, DataType.Time },
            { OleDbDataType.DbTime, DataType.Time },

            //DATETIME / TIMESTAMP
            { OleDbDataType.DbTimestamp, DataType.DateTime},

            //STRING
            { OleDbDataType.Char, DataType.Char },
            { OleDbDataType.VarChar, DataType.VarChar },
            { OleDbDataType.LongVarChar, DataType.LongVarChar },
            { OleDbDataType.VarWChar, DataType.NVarChar },
            { OleDbDataType.WChar, DataType.NChar },
            { OleDbDataType.LongVarWChar, DataType.LongNVarChar },

            //BINARY
            { OleDbDataType.LongVarBinary, DataType.LongVarBinary},
            { OleDbDataType.Binary, DataType.Binary},
            { OleDbDataType.VarBinary, DataType.VarBinary},

            //GUID
            { OleDbDataType.Guid, DataType.Guid},
        };

        /// <summary>
        /// Maps a generic datatype to a concrete datatype of the target system.
        /// </summary>
        /// <param name="datatype">The generic datatype.</param>
        /// <param name="throwErrorWhenUnknown">if set to <c>true</c> an exception is thrown when a mapping is unknown.</param>
        /// <returns>
        /// The concrete datatype of the target system.
        /// </returns>
        /// <exception cref="NotImplementedException"></exception>
        /// <exception cref="System.ArgumentException">The provided datatype must be an integer or an OleDbDataType enum!</exception>
        public object MapToConcrete(object datatype, bool throwErrorWhenUnknown = false)
        {
            Int32 number = 0;

            if (datatype is Int32)
            {
                number = (Int32)datatype;
            }
            else if (datatype is String && !Int32.TryParse(datatype.ToString(), out number))
            {
                throw new ArgumentException("The provided datatype must be an integer or an OleDbDataType enum!");
            }
            else if (!(datatype is String))
            {
                number = Convert.ToInt32(datatype);
            }

            if (!Enum.IsDefined(typeof(OleDbDataType), number))
            {
                logger.Warning("Theres no OleDbDataType-mapping for the integer-value {Value}!", number);
                if (throwErrorWhenUnknown)
                {
                    throw new NotImplementedException($"Theres no OleDbDataType-mapping for the integer-value {number}!");
                }
            }

            return (OleDbDataType)number;
        }

        /// <summary>
        /// Maps a concrete datatype to a generic datatype.
        /// </summary>
        /// <param name="datatype">The concrete datatype of the target system.</param>
        /// <param name="throwErrorWhenUnknown">if set to <c>true</c> an exception is thrown when a mapping is unknown.</param>
        /// <returns>
        /// The generic datatype.
        /// </returns>
        /// <exception cref="System.ArgumentException">The provided datatype must be an integer or an OleDbDataType enum!</exception>
        /// <exception cref="NotImplementedException"></exception>
        public DataType MapToGeneric(object datatype, bool throwErrorWhenUnknown = false)
        {
            var dataType = OleDbDataType.Unknown;

            if (datatype is String)
            {
                if (!Int32.TryParse(datatype.ToString(), out var Int32res))
                {
                    throw new ArgumentException("The provided datatype must be an integer or an OleDbDataType enum!");
                }
                else
                {
                    Enum.TryParse(datatype as string, out dataType);
                }
            }
            else if (datatype is OleDbDataType)
            {
                dataType = (OleDbDataType)datatype;
            }
            else if (datatype is Int32)
            {
                dataType = (OleDbDataType)(Int32)datatype;
            }
            else
            {
                throw new ArgumentException("The provided datatype must be an integer or an OleDbDataType enum!");
            }
            
            var genericType = default(DataType);
            if (map.ContainsKey(dataType))
            {
                genericType = map[dataType];
            }
            else
            {
                logger.Warning("Theres no mapping for the OleDbDataType {DataType}!", dataType.ToString());

                if (throwErrorWhenUnknown)
                {
                    throw new NotImplementedException("Theres no mapping for the OleDbDataType " + dataType.ToString() + "!");
                }
            }

            return genericType;
        }
    }
}
