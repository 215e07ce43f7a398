// Replaces the client's localized string resources (Common.Resource.*) with English texts;
// format strings keep the placeholders their callers fill.
namespace Common.Resource
{
    public static class Resource
    {
        public const string ask = "Ask";
        public const string auxChlOffline = "Aux chl offline";
        public const string auxNotSame = "Aux not same";
        public const string backupData = "Backup data";
        public const string BackupDataFinish = "Backup data finish";
        public const string backupZwjFile = "Backup zwj file";
        public const string binFileCanNotUpgrade = "Bin file can not upgrade";
        public const string caliing = "Caliing";
        public const string cancel = "Cancel";
        public const string canNotCloseBeforeFinish = "Can not close before finish";
        public const string change3XZwj = "Change3 xzwj";
        public const string changeZwjFile = "Change zwj file";
        public const string chlLocked = "Chl locked";
        public const string chlNotFinishWhenRecoveryZwj = "Chl not finish when recovery zwj";
        public const string chlNotFinishWhenUpgradeZwj = "Chl not finish when upgrade zwj";
        public const string chlOffline = "Chl offline";
        public const string chlRunning = "Chl running";
        public const string chlWorking = "Chl working";
        public const string chlWorkingWhenBackup = "Chl working when backup";
        public const string chlWorkingWhenUpgradeSmooth = "Chl working when upgrade smooth";
        public const string CompatibleError = "Compatible error";
        public const string connect = "Connect";
        public const string continueing = "Continueing";
        public const string devID = "Dev id";
        public const string devNull = "Dev null";
        public const string devOffline = "Dev offline";
        public const string devType = "Dev type";
        public const string disconnect = "Disconnect";
        public const string donotRenameUpgradeFileName = "Donot rename upgrade file name";
        public const string EsDataFailed = "Es data failed";
        public const string failed = "Failed";
        public const string failedMove = "Failed move";
        public const string failedSendMap = "Failed send map";
        public const string failedSetMapDb = "Failed set map db";
        public const string failedSetParal = "Failed set paral";
        public const string failedSetTempMap = "Failed set temp map";
        public const string failedWaitZwjRestart = "Failed wait zwj restart";
        public const string finish = "Finish";
        public const string fixture = "Fixture";
        public const string getNewDevSn = "Get new dev sn";
        public const string getTestInfoFailed = "Get test info failed";
        public const string getZwjFile = "Get zwj file";
        public const string GetZwjFileName = "Get zwj file name";
        public const string GetZwjFileNameFromSvr = "Get zwj file name from svr";
        public const string GetZwjPN = "Get zwj pn";
        public const string index = "Index";
        public const string invalidFileVersion = "Invalid file version";
        public const string lastDfFailed = "Last df failed";
        public const string loadFileTimeOut = "Load file time out";
        public const string loadStepDataFailed = "Load step data failed";
        public const string MakeProgress0Send1 = "Upgrade of the middle machine finished";
        public const string MakeProgress0Send4 = "Upgrade of the middle machine is ready";
        public const string moveChlData = "Move chl data";
        public const string moveFailedChl = "Move failed chl";
        public const string MoveTestData = "Move test data";
        public const string newVer = "New ver";
        public const string noConnectSvr = "No connect svr";
        public const string noLanguagePopedom = "No language popedom";
        public const string NoSelectzwj = "No selectzwj";
        public const string notSelectZwj = "Not select zwj";
        public const string ok = "Ok";
        public const string oldVer = "Old ver";
        public const string paral = "Paral";
        public const string paralChlNotSame = "Paral chl not same";
        public const string pleaseUpdateZwj = "Please update zwj";
        public const string progress = "Progress";
        public const string rangeDiff = "Range diff";
        public const string recoveryData = "Recovery data";
        public const string RecoveryFinish = "Recovery finish";
        public const string RepeatUpPrompt = ": already have a reserved upgrade task. Reserve them again?";
        public const string ReserExitprompt = ": their reserved middle-machine upgrades still wait. Leave anyway?";
        public const string select = "Select";
        public const string selectOneZwjRecovery = "Select one zwj recovery";
        public const string SendAdapterMap = "Send adapter map";
        public const string SendAdapterMapFailed = "Send adapter map failed";
        public const string sendDevInfo = "Send dev info";
        public const string sendMap = "Send map";
        public const string sendNewDevInfo = "Send new dev info";
        public const string sendRemark = "Send remark";
        public const string sendStatueFileToZwj = "Send statue file to zwj";
        public const string sendUpgradeFile = "Send upgrade file";
        public const string sendUpgradeFileFailed = "Send upgrade file failed";
        public const string sendUpgradePackageFailed = "Send upgrade package failed";
        public const string sendUpgradePackageTimeout = "Send upgrade package timeout";
        public const string sendZwjFile = "Send zwj file";
        public const string sendZwjFileFailde = "Send zwj file failde";
        public const string SetCurSvrFileVer = "Set cur svr file ver";
        public const string SetMap = "Set map";
        public const string setTempBox = "Set temp box";
        public const string setTftp = "Set tftp";
        public const string showAllDev = "Show all dev";
        public const string svrDisconnect = "Svr disconnect";
        public const string svrIP = "Svr ip";
        public const string svrOffline = "Svr offline";
        public const string TimeOut = "Time out";
        public const string Ts_X_Is_Not_Support = "Ts x is not support";
        public const string unableUpdateToNewVersion = "Unable update to new version";
        public const string unableUpgradeFile = "Unable upgrade file";
        public const string unableUpgradeVer = "Device {0}-{1}: version {2} can not be upgraded";
        public const string undefineUpgradeFileVer = "Undefine upgrade file ver";
        public const string upgrade = "Upgrade";
        public const string upgrade3XTip = "The selected middle machines will be replaced by the new device type and their running tests continued. Go on?";
        public const string upgradeDirect = "Upgrade direct";
        public const string UpgradeDirectTip = "A direct upgrade restarts the middle machines and stops the tests running on them. Go on?";
        public const string upgradeFile = "Upgrade file";
        public const string upgradeFileEmpty = "Upgrade file empty";
        public const string upgradeFileInvalid = "Upgrade file invalid";
        public const string upgradeFileNotExist = "Upgrade file not exist";
        public const string upgradeFilePathEmpty = "Upgrade file path empty";
        public const string upgradeFinish = "Upgrade finish";
        public const string upgradeMd5Err = "Upgrade md5 err";
        public const string upgradeRecorveErr = "Upgrade recorve err";
        public const string upgradeSmooth = "Upgrade smooth";
        public const string upgradeStatus = "Upgrade status";
        public const string UpgradeStyle = "Upgrade style";
        public const string upgradeTypeErr = "Upgrade type err";
        public const string upgradeVerErr = "Upgrade ver err";
        public const string upgradeVerTip = "Upgrade ver tip";
        public const string UpgradExitprompt = ": their middle machines are still upgrading. Leave anyway?";
        public const string upgradeZwj = "Upgrade zwj";
        public const string Upgrading = "Upgrading";
        public const string upgreadTftpErr = "Upgread tftp err";
        public const string wait = "Wait";
        public const string waitRestartZwj = "Wait restart zwj";
        public const string waitRestartZwjSecond = "Wait restart zwj second";
        public const string workTypeCanNotContinue = "Work type can not continue";
        public const string xwj = "Xwj";
        public const string zwj = "Zwj";
        public const string zwjIP = "Zwj ip";
        public const string zwjRecoverCheck = "Write the chosen backup back to the middle machine?";
        public const string ZwjUpgradeEnable = "Device {0}-{1} of version {2} can not take a {3} package";
        public const string zwjVerBackTip = "The package is older than the version on the middle machine. Roll back to it?";
    }

    public static class Resource1
    {
        public const string BackupDataFinishFailedDev = "Backup finished; failed devices: {0}";
        public const string ChlAdapterGuidEmpty = "Chl adapter guid empty: {0}";
        public const string ChlAdapterMapUnequal = "Chl adapter map unequal: {0}";
        public const string ChlContinueFailed = "Continuation failed for channels: {0}";
        public const string ChlNoConnectConvertor = "Chl no connect convertor: {0}";
        public const string dfUploading = "Devices uploading DF data, try again later: {0}";
        public const string failed = "Failed: {0}";
        public const string guidChanged = "GUID changed (was {0})";
        public const string MakeProgress1Send1 = "Upgrade of {0} finished";
        public const string MakeProgress1Send2 = "Upgrade of {0} is ready";
        public const string noChlOnNewDev = "No chl on new dev: {0}";
        public const string RecoveryFinishFailedDev = "Recovery finished; failed devices: {0}";
        public const string StepZwjGuid = "Step zwj guid: {0}";
        public const string unableUpgradeFile = "Unable to upgrade with file {0}";
        public const string UpgradeChlRangeDiff = "Upgrade chl range diff: {0}";
        public const string UpgradeFinishFailedDev = "Upgrade finished; failed devices: {0}";
        public const string xwjOfflineOnNewDev = "Xwj offline on new dev: {0}";
    }

    public static class Resource2
    {
        public const string devNotOnline = "Device {0}-{1} is not online";
        public const string UpgradePackageTypeInconsistent = "Package type does not match device {0}-{1}";
        public const string UpgradeUnable = "Device type {0} can not be upgraded to {1}";
    }

    public static class ResourceN
    {
        public const string devExist = "Device {0}-{1}: a device {2}-{3} already exists";
        public const string Zwj1xTo2xErr = "Zwj1x to2x err: {0} {1} {2} {3}";
        public const string Zwj2xTo4xNewErr = "Zwj2x to4x new err: {0} {1} {2} {3}";
        public const string Zwj2xTo4xOldErr = "Zwj2x to4x old err: {0} {1} {2} {3}";
        public const string Zwj4xTo5xErr = "Zwj4x to5x err: {0} {1} {2} {3}";
        public const string ZwjBackupEnable = "Device {0}-{1} of version {2} can not be backed up";
        public const string ZwjRecoveryEnable = "Device {0}-{1} of version {2} can not be recovered";
        public const string ZwjUpgradeEnable = "Device {0}-{1} of version {2} can not take a {3} package";
        public const string ZwjUpgradeSmoothEnable = "Device {0}-{1}: type {2} can not be upgraded smoothly to {3}";
    }
}
