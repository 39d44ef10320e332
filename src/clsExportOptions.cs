namespace EbiEbi
{
    /// <summary>
    /// 出力に含める項目（ツールバーのチェックボックスと同じく既定はすべて含める）
    /// </summary>
    public class clsExportOptions
    {
        /// <summary>日時の列</summary>
        public bool IncludeTime { get; set; } = true;

        /// <summary>種別（左/右クリック）の列</summary>
        public bool IncludeAction { get; set; } = true;

        /// <summary>画像にクリック位置のマーカーを描く</summary>
        public bool IncludeMarker { get; set; } = true;
    }

    /// <summary>
    /// 出力の進捗（current 件目 / total 件）
    /// </summary>
    public class ExportProgress
    {
        /// <summary>
        /// Counts from 1 and reaches Total on the last item. With zero items nothing is reported.
        /// </summary>
        public int Current { get; }
        public int Total { get; }

        public ExportProgress(int current, int total)
        {
            Current = current;
            Total = total;
        }
    }
}
