namespace Upgrade
{

    // 提供一些自定义事件

    // 触发事件的专属法
    public delegate void UpgradeResultHandle(object sender, EventUpgradeResult e);

    // 触发事件的专属法
    public delegate void DelegateEnable(object sender, EventEnable e);

    // zwj首字母
    public enum ZWjVersion
    {
        ZWJ_4S_1X = 0, // 4s 1通道
        ZWJ_4S_2X = 1, // 4s 2通道
        ZWJ_4S_4X = 2,// 4s 4通道
        ZWJ_4S_8X = 3,// 4s 8通道
        ZWJ_4S_5X = 4,// 4s 5V通道
        ZWJ_4S_N = 10000, // 4s 其他机型
        ZWJ_6S_0X = 20000,// 6s机型
        DigDev = 30000,

        /// <summary>
        /// NONE and low both equal ZWJ_4S_1X (0), so comparing against low also matches 1-channel.
        /// </summary>
        NONE = ZWJ_4S_1X,
        low = ZWJ_4S_1X,
    }
}
