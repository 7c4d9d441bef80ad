/*
 * Gives file operations on one Session: each public method asks CreateRestCaller for a caller
 * aimed at the file operation, with access_token and its method value preset, then adds path or
 * from and to and sends it. GetMetaData turns the JSON reply into its first record or null; Move
 * and Delete send PUTs and discard the reply.
 */
using System.Collections.Generic;
using System.Linq;
using ElsaVio.DataContracts;

namespace ElsaVio
{
    public class Item: SessionContainer
    {
        #region Constructor

        public Item(Session session)
            : base(session)
        {

        }

        #endregion

        #region Public Functions

        public MetaData GetMetaData(string path)
        {
            BaiduRestCaller caller = CreateRestCaller("meta");

            caller.QueryParameters["path"] = path;

            MetaData metaData = null;
            try
            {
                var listData = caller.GetRequest(typeof(MetaDataList)) as MetaDataList;
                if (listData.List.Length > 0)
                {
                    metaData = listData.List[0];
                }
            }
            catch (BaiduApiException e)
            {
                // Only code 31066 is swallowed, yielding null just as an empty list does; any
                // other API error is rethrown with its stack kept.
                if (e.Code != 31066)
                {
                    throw;
                }
            }
            return metaData;
        }

        public void Move(string sourcePath, string destinationPath)
        {
            BaiduRestCaller caller = CreateRestCaller("move");

            caller.QueryParameters["from"] = sourcePath;
            caller.QueryParameters["to"] = destinationPath;

            caller.PutRequest();
        }

        public void Delete(string path)
        {
            BaiduRestCaller caller = CreateRestCaller("delete");

            caller.QueryParameters["path"] = path;

            caller.PutRequest();
        }

        #endregion

        #region Protected Functions

        protected BaiduRestCaller CreateRestCaller(string methodName)
        {
            BaiduRestCaller caller = CreateRestCaller("file", methodName);
            return caller;
        }

        protected BaiduRestCaller CreateRestCallerWithApiUrl(string methodName, string apiUrl)
        {
            var caller = CreateRestCaller( methodName );
            caller.ApiUrl = apiUrl;
            return caller;
        }

        #endregion
    }
}
