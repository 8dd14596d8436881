using System;
using DRAVEVIO.Robotics.RobAPI.Interop.RobHelperFactoryLib;

namespace DRAVEVIO.Robotics.QuariLiaLib
{
    class RobHelperFactory
    {
        RobHelperFactoryClass mHelperFactory;
        RobInParams mHfRip;

        /// <summary>
        /// One cached factory for the whole process; a new system id replaces it for every caller.
        /// </summary>
        static string lastControllerGuid = "";
        static RobHelperFactory theInstance ;

        private RobHelperFactory(string controllerGuid)
        {
            // The factory is addressed by "/" followed by the system id, as returned by
            // FindSystemID.
            string factoryUrl = "/" + controllerGuid;//the server instance associated with the IRC5 controller on which the RAPID program is running

            // Synchronous calls with a 10000 ms timeout.
            mHfRip.callType = RobCallType.RobCallType_SYNC;
            mHfRip.timeOut = 10000;
            mHfRip.cid = 0;
            mHfRip.userDef = 0;

            //create a RobHelperFactory instance.
            mHelperFactory = new RobHelperFactoryClass();
            mHelperFactory.Init(ref mHfRip, factoryUrl);
        }

        public static RobHelperFactory GetRobHelperFactoryInstance(string controllerGuid)
        {
            if (lastControllerGuid != controllerGuid)
            {
                // The id is kept only once its factory is built, so a failed build is tried again.
                theInstance = new RobHelperFactory(controllerGuid);
                lastControllerGuid = controllerGuid;
                return theInstance;
            }
            else
            {
                if (theInstance == null)
                {
                    theInstance = new RobHelperFactory(controllerGuid);
                    return theInstance;
                }
                else
                    return theInstance;
            }
        }
        //create helper instance
        public object CreateHelperInstance(RobAPIHelperType helperType, String url)
        {
            System.Guid typeGuid = this.GetTypeGuid(helperType);
            object helper;
            mHelperFactory.CreateHelperInstanceAnyway(helperType, url, ref typeGuid, out helper);
            return helper;
        }
        //get the IID of the helper you want to create
        public System.Guid GetTypeGuid(RobAPIHelperType helperType)
        {
            switch (helperType)
            {
                case RobAPIHelperType.RobController3:
                    {
                        return typeof(RobAPI.Interop.RobControllerLib.RobController3).GUID;
                    }
                case RobAPIHelperType.VCClient:
                    {
                        return typeof(RobAPI.Interop.RobClientLib.RobClient).GUID;
                    }
                case RobAPIHelperType.RobController:
                    {
                        return typeof(RobAPI.Interop.RobControllerLib.RobController).GUID;
                    }
                case RobAPIHelperType.RobClient:
                    {
                        return typeof(RobAPI.Interop.RobClientLib.RobClient).GUID;
                    }
                default: 
                    {   
                        // Unknown helper types get the empty Guid, which names no helper.
                        return Guid.Empty;
                    }
            }
        }
    }//end class
} // namespace DRAVEVIO.Robotics.QuariLiaLib
