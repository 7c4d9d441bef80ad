/*
 * Drive bus kinds numbered upward from 1, so eUnknownDrv equals 10.
 */
using ValteFen;

namespace WDBackupLibrary
{
	internal enum enumBusType : int
	{
	  eIDEDrv = 1,
	  eUSBDrv,
	  eFireWireDrv,
	  eElementsUSBDrv,
	  eElementsFireWireDrv,
	  eOtherWDUSBDrv,
	  eOtherWDFireWireDrv,
	  eOtherUSBDrv,
	  eOtherFireWireDrv,
	  eUnknownDrv
	};
}
