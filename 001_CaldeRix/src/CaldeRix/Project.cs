/*
 * Maps a Project row with a name, a file path, comments and a default flag. Its table class's
 * AddProjectRow sets only a GUID key and leaves every other column for the caller.
 */
using System;

namespace CaldeRix
{
    [ILDBTable("Project")]
    public class Project : DynamicRow
    {
        [ILDBColumn(nameof(ProjectID), ColumnType.TEXT, IsPrimary = true)]
        public string ProjectID { get { return GetString(nameof(ProjectID)); } set { SetString(nameof(ProjectID), value); } }

        [ILDBColumn(nameof(Name), ColumnType.TEXT)]
        public string Name { get { return GetString(nameof(Name)); } set { SetString(nameof(Name), value); } }

        [ILDBColumn(nameof(ProjectFilePath), ColumnType.TEXT)]
        public string ProjectFilePath { get { return GetString(nameof(ProjectFilePath)); } set { SetString(nameof(ProjectFilePath), value); } }

        [ILDBColumn(nameof(Comments), ColumnType.TEXT)]
        public string Comments { get { return GetString(nameof(Comments)); } set { SetString(nameof(Comments), value); } }

        /// <summary>
        /// IsDefault is a plain column, and nothing in this class keeps it on for only one row.
        /// </summary>
        [ILDBColumn(nameof(IsDefault), ColumnType.BOOLEAN)]
        public bool IsDefault { get { return GetBool(nameof(IsDefault)); } set { SetBool(nameof(IsDefault), value); } }
    }

    public class Projects : Table<Project>
    {
        public Projects(DataBase ildb)
            : base(ildb, "Project")
        { 
        }
        public Projects()
            : base(DBHelper.GetDataBase(), "Project")
        { }

        public Project AddProjectRow()
        {
            Project r = New();
            // The key is the only field set; the name and path stay as New() created them.
            r.ProjectID = Guid.NewGuid().ToString();
            return r;
        }
    }
}
