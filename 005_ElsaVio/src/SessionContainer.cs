/*
 * Base for classes that act on one Session: the session is fixed at construction, and
 * CreateRestCaller gets a caller from it and fills operation, access_token and optional method.
 */
namespace ElsaVio
{
    public class SessionContainer
    {
        #region Constructor

        protected SessionContainer(Session session)
        {
            Session = session;
        }

        #endregion

        #region Protected Properties

        protected Session Session
        {
            get;
            private set;
        }

        #endregion

        #region Protected Functions

        protected BaiduRestCaller CreateRestCaller(string operationName, string methodName)
        {
            BaiduRestCaller caller = Session.CreateRestCaller();
            caller.Operation = operationName;
            // An empty or null methodName adds no method parameter.
            caller.InitParameters( this.Session, methodName );
            return caller;
        }
        #endregion
    }
}
