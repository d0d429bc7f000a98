/*
 * Keeps projects, entities and the links between entities in one XML file, read and written
 * through a DataSet. Every public method loads the whole file into a fresh DataSet and works on
 * it; methods that change data write the whole set back. No state is held between calls, and the
 * file is the only shared data. Each table has a long Id primary key, which lets FindRow look rows
 * up, and AddRow hands out ids one above the current maximum.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace RenneTor
{
    /// <summary>
    /// The stored entities, the links between them and the projects, kept as a DataSet in one XML file.
    /// </summary>
    public static class LocalStorage
    {
        public class ProjectData
        {
            public long Id;
            public string Name;
        }

        public class EntityData
        {
            public long Id;
            public string Type;
            public string Name;
            public string Data;
        }

        public class LinkData
        {
            public long Id;
            public long Source;
            public long Target;
        }

        /// <summary>
        /// The storage file; tests point it at a temporary file.
        /// </summary>
        public static string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RenneTor", "LocalStorage.xml");

        /// <summary>
        /// The schema is built before reading, so with IgnoreSchema the file's data fills these
        /// typed columns and data for unknown columns is dropped; a missing file gives empty
        /// tables.
        /// </summary>
        static DataSet Load()
        {
            var dataSet = new DataSet("LocalStorage");
            AddTable(dataSet, "Projects", "Name");
            AddTable(dataSet, "Entities", "Type", "Name", "Data");
            // Links has no text columns; its two ends are long columns holding entity ids.
            var links = AddTable(dataSet, "Links");
            links.Columns.Add("Source", typeof(long));
            links.Columns.Add("Target", typeof(long));
            if (File.Exists(FilePath))
                dataSet.ReadXml(FilePath, XmlReadMode.IgnoreSchema);
            return dataSet;
        }

        static DataTable AddTable(DataSet dataSet, string name, params string[] textColumns)
        {
            var table = dataSet.Tables.Add(name);
            // The primary key is what Rows.Find searches; columns added without a type hold
            // strings.
            table.PrimaryKey = new[] { table.Columns.Add("Id", typeof(long)) };
            foreach (var column in textColumns)
                table.Columns.Add(column);
            return table;
        }

        static void Save(DataSet dataSet)
        {
            // Creates the folder on the first save and does nothing when it exists; WriteXml then
            // replaces the whole file.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            dataSet.WriteXml(FilePath);
        }

        /// <summary>
        /// Adds a row with the next free id and returns that id.
        /// </summary>
        static long AddRow(DataTable table, params object[] values)
        {
            // Max over an empty table is DBNull, which gives id 1; with ids 1, 2 and 5 the next is
            // 6. The values follow the id in column order, so they must match the order AddTable
            // gave: Type, Name, Data, or Source, Target.
            var max = table.Compute("Max(Id)", null);
            var id = max is DBNull ? 1 : (long)max + 1;
            table.Rows.Add(new object[] { id }.Concat(values).ToArray());
            return id;
        }

        static bool FindRow(DataSet dataSet, string tableName, long id, out DataRow row, out string error)
        {
            // error is empty when the row is found and names the table and id otherwise.
            row = dataSet.Tables[tableName].Rows.Find(id);
            error = row == null ? $"{tableName}: no record with id {id}." : "";
            return row != null;
        }

        static IEnumerable<DataRow> GetLinkRows(DataSet dataSet, long entityId)
        {
            // Lazy, so callers that delete rows copy it with ToList first; removing rows while it
            // is being enumerated would change the collection under it.
            return dataSet.Tables["Links"].Rows.Cast<DataRow>().Where(row => (long)row["Source"] == entityId || (long)row["Target"] == entityId);
        }

        static EntityData ToEntityData(DataRow row)
        {
            // Type and Name read as empty text when null or DBNull, while Data stays null.
            return new EntityData { Id = (long)row["Id"], Type = row["Type"] as string ?? "", Name = row["Name"] as string ?? "", Data = row["Data"] as string };
        }

        public static bool GetProjects(out ProjectData[] projects, out string error)
        {
            // Always succeeds; a missing file yields an empty array.
            projects = Load().Tables["Projects"].Rows.Cast<DataRow>().Select(row => new ProjectData { Id = (long)row["Id"], Name = row["Name"] as string ?? "" }).ToArray();
            error = "";
            return true;
        }

        /// <summary>
        /// The entities of the type; an empty type name gives all of them.
        /// </summary>
        public static bool GetEntities(string typeName, out EntityData[] entities)
        {
            // The type must match exactly, including case.
            entities = Load().Tables["Entities"].Rows.Cast<DataRow>().Select(ToEntityData).Where(entity => typeName == "" || entity.Type == typeName).ToArray();
            return true;
        }

        public static bool GetEntityData(long id, out EntityData data)
        {
            var found = FindRow(Load(), "Entities", id, out var row, out _);
            data = found ? ToEntityData(row) : null;
            return found;
        }

        /// <summary>
        /// The links that have the entity at either end.
        /// </summary>
        public static bool GetLinksByEntity(long entityId, out long[] linkIds, out string error)
        {
            var dataSet = Load();
            var found = FindRow(dataSet, "Entities", entityId, out _, out error);
            // When the entity does not exist, this fails with an empty list; a link with the
            // entity at both ends is listed once.
            linkIds = found ? GetLinkRows(dataSet, entityId).Select(row => (long)row["Id"]).ToArray() : new long[0];
            return found;
        }

        public static bool GetLinkData(long id, out LinkData data)
        {
            var found = FindRow(Load(), "Links", id, out var row, out _);
            data = found ? new LinkData { Id = id, Source = (long)row["Source"], Target = (long)row["Target"] } : null;
            return found;
        }

        public static bool AddEntity(string type, string name, string data, out long id, out string error)
        {
            var dataSet = Load();
            // The new id is one above the highest entity id present.
            id = AddRow(dataSet.Tables["Entities"], type, name, data);
            Save(dataSet);
            error = "";
            return true;
        }

        public static bool EditEntity(long id, string type, string name, string data, out string error)
        {
            var dataSet = Load();
            // A missing id returns false with the error and leaves the file untouched.
            if (!FindRow(dataSet, "Entities", id, out var row, out error))
                return false;
            // All three fields are overwritten, with null if it is passed.
            row["Type"] = type;
            row["Name"] = name;
            row["Data"] = data;
            Save(dataSet);
            return true;
        }

        /// <summary>
        /// Deletes the entity and every link that has it at either end.
        /// </summary>
        public static bool DeleteEntity(long id, out string error)
        {
            var dataSet = Load();
            if (!FindRow(dataSet, "Entities", id, out var row, out error))
                return false;
            // The links are removed first, then the entity, and one save writes both.
            foreach (var link in GetLinkRows(dataSet, id).ToList())
                dataSet.Tables["Links"].Rows.Remove(link);
            dataSet.Tables["Entities"].Rows.Remove(row);
            Save(dataSet);
            return true;
        }

        /// <summary>
        /// Adds a small sample set: a project, persons, a company, an event and links between them.
        /// </summary>
        public static void Test()
        {
            // Adds to the stored data rather than replacing it. On an empty file the project gets
            // id 1, the entities get ids 1 to 5 in order, and the links get ids 1 to 3, joining
            // entity 1 to 4, 2 to 4 and 1 to 5.
            var dataSet = Load();
            AddRow(dataSet.Tables["Projects"], "Sample Project");
            var entities = dataSet.Tables["Entities"];
            var alex = AddRow(entities, "Person", "Alex Miller", null);
            var sam = AddRow(entities, "Person", "Sam Carter", null);
            AddRow(entities, "Person", "Jordan Lee", null);
            var company = AddRow(entities, "Company", "Sample Corp", null);
            var meeting = AddRow(entities, "Event", "Annual Meeting", null);
            var links = dataSet.Tables["Links"];
            // Link ends are the ids returned for the entity rows just added, so the links stay
            // right when earlier data has moved those ids up.
            AddRow(links, alex, company);
            AddRow(links, sam, company);
            AddRow(links, alex, meeting);
            Save(dataSet);
        }
    }
}
