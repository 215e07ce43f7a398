namespace Upgrade {
    
    /// <summary>
    /// 自动生成的版本类。
    /// </summary>
    public class AutoVersion {

        
        /// <summary>
        /// 生成日期
        /// </summary>
        public const string BUILD_DATA = "2024.07.11";
    }
}
