/*
 * Builds a table description either from a SQL-like text definition or from an XML schema node,
 * then renders it back as a CREATE TABLE statement. Both constructors fill the same three
 * properties: a name, a list of DbAttribute columns made by DbAttribute's factories, and
 * constraint clauses produced by the two parseConstraint overloads. CreateCommand emits only the
 * columns and one primary key; GetAttribute looks up a column by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace DatabaseWorker
{
    public class DbTable
    {
        public string Name { get; set; }
        public List<DbAttribute> Attributes { get; set; }
        public List<string> Constraints { get; set; }

        public DbTable(string tableDefinition)
        {
            // The text is cut at every "CONSTRAINT" or "FOREIGN KEY" marker, and each piece is
            // trimmed of spaces, parentheses and semicolons. Piece 0 is the table name and piece 1
            // the column lines, so input with no marker throws on matches[1].
            List<string> matches = tableDefinition.Split(new[] { "CONSTRAINT", "FOREIGN KEY" }, StringSplitOptions.RemoveEmptyEntries).Select(_ => _.Trim(new[] { ' ', '(', ')', ';' })).ToList();
            List<string> attr = new List<string>();
            List<string> constr = new List<string>();

            attr.AddRange(matches[1].Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
            // Constraint lines are read only when there are exactly three pieces; with more, every
            // piece after index 1 is ignored.
            if (matches.Count == 3)
            {
                constr.AddRange(matches[2].Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
            }

            Name = matches[0].ToLower();
            Attributes = new List<DbAttribute>();
            Constraints = new List<string>();

            attr.Select(_ => _.Trim()).ToList().ForEach(_ =>
            {
                Attributes.Add(DbAttribute.CreateFromString(_));
            });

            constr.Select(_ => _.Trim()).ToList().ForEach(_ =>
            {
                Constraints.Add(this.parseConstraint(_));
            });
        }

        public DbTable(XmlNode table)
        {
            List<XmlNode> constraintNodes = new List<XmlNode>();
            List<XmlNode> uniqueKeyNodes = new List<XmlNode>();
            List<XmlNode> keyNodes = new List<XmlNode>();

            XmlNamespaceManager namespaces = new XmlNamespaceManager(table.OwnerDocument.NameTable);
            namespaces.AddNamespace("xs", table.GetNamespaceOfPrefix("xs"));
            XmlNodeList attributesNodes = table.SelectNodes("xs:complexType", namespaces);
            XmlNode constraints = table.SelectSingleNode("xs:sequence", namespaces);

            if (constraints != null)
            {
                XmlNodeList constraintList = constraints.SelectNodes("xs:element", namespaces);
                if (constraintList != null)
                {
                    constraintNodes.AddRange(constraintList.Cast<XmlNode>());
                }
            }

            constraintNodes.ForEach(_ =>
            {
                if (_.Attributes == null)
                {
                    return;
                }

                // A constraint node without a "name" attribute throws here.
                string kind = _.Attributes["name"].Value;
                if (kind == "UniqueKey")
                {
                    uniqueKeyNodes.Add(_);
                }
                else if (kind == "Key")
                {
                    keyNodes.Add(_);
                }
            });

            // When the node has no attributes, Name stays null.
            if (table.Attributes != null)
            {
                Name = table.Attributes["name"].Value;
            }

            Attributes = new List<DbAttribute>();
            Constraints = new List<string>();

            if (attributesNodes != null)
            {
                foreach (XmlNode a in attributesNodes)
                {
                    Attributes.Add(DbAttribute.CreateFromXmlNode(a));
                }
            }

            // Unique keys are always added before keys, whatever their order in the XML, so the
            // keyN numbering counts the unique keys first.
            uniqueKeyNodes.ForEach(_ =>
            {
                Constraints.Add(this.parseConstraint(_));
            });
            keyNodes.ForEach(_ =>
            {
                Constraints.Add(this.parseConstraint(_));
            });
        }

        /// <summary>
        /// Builds the constraint clause from XML attributes; note that "UniqueKey" produces a
        /// FOREIGN KEY clause and "Key" produces a UNIQUE one.
        /// </summary>
        private string parseConstraint(XmlNode o)
        {
            string name = o.Attributes["name"].Value;
            string str = "";

            if (name == "UniqueKey")
            {
                str += $"\t\t\tFOREIGN KEY({o.Attributes["value"].Value}) REFERENCES {o.Attributes["refername"].Value}({o.Attributes["referattr"].Value}) ON DELETE {o.Attributes["ondelete"].Value} ON UPDATE {o.Attributes["onupdate"].Value}";
            }
            else if (name == "Key")
            {
                // The suffix is the count of constraints already added, so with one unique key
                // already stored the first key becomes key1.
                str += $"\t\t\tCONSTRAINT key{Constraints.Count} UNIQUE({o.Attributes["value"].Value})";
            }

            return str;
        }

        /// <summary>
        /// Takes a pipe-separated line, for example "uniquekey|orders|user_id|id|CASCADE|CASCADE",
        /// which yields FOREIGN KEY(user_id) REFERENCES orders(id) ON DELETE CASCADE ON UPDATE
        /// CASCADE. The first field is compared case-insensitively; any other kind yields an empty
        /// string.
        /// </summary>
        private string parseConstraint(string o)
        {
            string[] splitted = o.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
            string str = "";
            string constraintName = splitted[0].ToLower();

            if (constraintName == "uniquekey")
            {
                // The verbatim string keeps its literal tabs and line breaks inside the clause.
                str += $@"			FOREIGN KEY({splitted[2]}) REFERENCES {splitted[1]}({splitted[3]})
                 ON DELETE {splitted[4]}
                 ON UPDATE {splitted[5]}";
            }
            else if (constraintName == "key")
            {
                str += $"\t\t\tCONSTRAINT key{Constraints.Count} UNIQUE({splitted[1]})";
            }

            return str;
        }


        public string CreateCommand()
        {
            string res;
            int id;

            res = "CREATE TABLE IF NOT EXISTS "+this.Name+"(";
            id = -1;
            // Each column gets a trailing ",\n"; with no primary key the last one is trimmed before ");".
            this.Attributes.ForEach(ate =>
            {
                if (ate.IsPrimaryKey)
                {
                    id = this.Attributes.IndexOf(ate);
                }
                res += ate + ",\n";
            });

            if (id >= 0)
            {
                res += $"\t\t\tPRIMARY KEY({this.Attributes[id].AttributeName})";
            }

            // With columns a (primary key) and b, this gives "...t(a,\nb,\n\t\t\tPRIMARY
            // KEY(a));\n", with each column shown in its string form.
            res = res.TrimEnd(',', '\n') + ");\n";
            return res;
        }

        public DbAttribute GetAttribute(string attributeName)
        {
            // The match is exact and case-sensitive, and the result is null when no column has
            // that name.
            return this.Attributes.FirstOrDefault(attribute => attribute.AttributeName == attributeName);
        }
    }
}
