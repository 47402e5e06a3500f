/*
 * Models one table column (name, data type, length, nullability and primary-key flag), built
 * either from a pipe-separated string or from an XML node's attributes, and renders it as a
 * SQL-style column definition.
 */
using System;

namespace DatabaseWorker
{
    public class DbAttribute
    {
        public string AttributeName { get; set; }
        public string DataType { get; set; }
        public string MaxLen { get; set; }
        public bool IsNullable { get; set; }
        public bool IsPrimaryKey { get; set; }

        public string FullDataType {
            // Parentheses are added only when MaxLen is not empty: "varchar" with "50" gives
            // "varchar(50)", with "" just "varchar".
            get { return this.DataType + ((this.MaxLen == "") ? "" : string.Format("({0})", this.MaxLen)); } 
        }

        /// <summary>
        /// Expects at least five fields in the order name, type, maxLen, nullable, primaryKey;
        /// fewer throw IndexOutOfRangeException, and the last two must read true or false in any
        /// case or Convert.ToBoolean throws FormatException.
        /// </summary>
        public static DbAttribute CreateFromString(string paramStr)
        {
            // Empty entries are kept, so "id|int||true|false" gives an empty MaxLen.
            string[] arrStr = paramStr.Split(new Char[] { '|' }, StringSplitOptions.None);
            DbAttribute dbAttr = new DbAttribute();
            dbAttr.AttributeName = arrStr[0].ToLower();
            dbAttr.DataType = arrStr[1].ToLower();
            dbAttr.MaxLen = arrStr[2];
            dbAttr.IsNullable = Convert.ToBoolean(arrStr[3].ToLower());
            dbAttr.IsPrimaryKey = Convert.ToBoolean(arrStr[4].ToLower());

            return dbAttr;
        }

        public static DbAttribute CreateFromXmlNode(System.Xml.XmlNode col)
        {
            if (col.Attributes == null)
            {
                throw new NullReferenceException();
            }
            DbAttribute dbAttr = new DbAttribute();
            dbAttr.AttributeName = col.Attributes["name"].Value;
            dbAttr.DataType = col.Attributes["type"].Value;
            // The maxLen attribute wins unless it is empty, then length is used; each attribute
            // read here must exist, since a missing one is null. Unlike CreateFromString, values
            // keep their case.
            dbAttr.MaxLen = (col.Attributes["maxLen"].Value != "") ? col.Attributes["maxLen"].Value : col.Attributes["length"].Value;
            dbAttr.IsNullable = Convert.ToBoolean(col.Attributes["nullable"].Value);
            dbAttr.IsPrimaryKey = Convert.ToBoolean(col.Attributes["primaryKey"].Value);

            return dbAttr;
        }

        public override string ToString()
        {
            // For example, id, varchar(50) and not nullable gives "id varchar(50) not null".
            return String.Format("{0} {1}{2}", AttributeName, FullDataType, ((!IsNullable) ? " not null" : ""));
        }
    }
}
