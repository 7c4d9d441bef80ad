/*
 * Adds folder operations to Item; each call builds a caller for the file operation with its own
 * method value, adds path, then sends a PUT for mkdir or a GET for list.
 */
using ElsaVio.DataContracts;
using System.Collections.Generic;

namespace ElsaVio
{
    public class Folder : Item
    {
        public Folder(Session session) : base(session)
        {
        }

        // Create a folder at the given path
        // path example: /Apps/TestApp/dir_name
        public void Create(string path)
        {
            BaiduRestCaller caller = CreateRestCaller("mkdir");

            caller.QueryParameters.Add("path", path);

            caller.PutRequest();
        }

        public MetaDataList List(string path)
        {
            BaiduRestCaller caller = CreateRestCaller("list");

            caller.QueryParameters.Add("path", path);

            // The reply's list array becomes MetaDataList.List.
            MetaDataList folderMetaData = caller.GetRequest(typeof(MetaDataList)) as MetaDataList;
            return folderMetaData;
        }
    }
}
