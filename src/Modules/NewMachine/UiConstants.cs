/*
 * Pixel sizes and offsets for the new-machine window: the window itself, the left navigation bar,
 * the cards and the log panel.
 */
namespace GarmeNix.Modules.NewMachine
{
    /// <summary>
    /// 新机装机模块UI尺寸常量
    /// </summary>
    public static class UiConstants
    {
        // ========== 主窗口尺寸 ==========
        public const int WindowWidth = 900;
        public const int WindowHeight = 600;

        // ========== 左侧导航栏 ==========
        public const int NavWidth = 200;
        public const int NavBtnWidth = 180;
        public const int NavBtnHeight = 32;
        public const int NavBtnStartY = 60;
        public const int NavBtnGapY = 60;

        // ========== 卡片区域 ==========
        public const int CardWidth = 212;
        public const int CardHeight = 100;
        public const int CardGapX = 16;
        public const int Card1X = 0;
        /// <summary>
        /// Each card's X is the previous card's X plus CardWidth plus CardGapX: 0 + 212 + 16 = 228,
        /// and 228 + 228 = 456.
        /// </summary>
        public const int Card2X = 228;
        public const int Card3X = 456;

        // ========== 日志面板 ==========
        public const int LogHeight = 30;
    }
}
