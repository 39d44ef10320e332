using System;
using System.Drawing;

namespace EbiEbi
{
    /// <summary>
    /// 1 回のクリックで撮った 1 件のエビデンス
    /// </summary>
    public class EvidenceItem
    {
        /// <summary>表示順の番号（1 から）</summary>
        public int No { get; set; }

        /// <summary>原本 PNG（originals/000001.png …）のパス</summary>
        public string OriginalPath { get; set; }

        /// <summary>
        /// Only ClickType.Left is treated specially. Every other value draws a blue marker and is
        /// labelled right-click in the exports.
        /// </summary>
        public ClickType Type { get; set; }

        /// <summary>クリック位置（仮想画面座標）</summary>
        public int ClickX { get; set; }
        public int ClickY { get; set; }

        /// <summary>マーカー位置（キャプチャ画像の左上からの座標）</summary>
        public int MarkerX { get; set; }
        public int MarkerY { get; set; }

        /// <summary>キャプチャした範囲（仮想画面座標）</summary>
        public Rectangle CaptureBounds { get; set; }

        public DateTime CapturedAt { get; set; }

        /// <summary>
        /// May be null. Every export substitutes an empty string.
        /// </summary>
        public string Memo { get; set; }
    }
}
