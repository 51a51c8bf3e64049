namespace WSDDProtocolHandler
{
    // Euro A4: 210, 297
    public class EuroPg
    {
        private float widthMM;
        private float heightMM;

        public EuroPg(float widthPoints, float heightPoints)
        {
            widthMM = P2M(widthPoints);
            heightMM = P2M(heightPoints);
        }

        public float WidthMM { get { return widthMM; } }
        public float HeightMM { get { return heightMM; } }

        /// <summary>
        /// Vyrobí pdf obdélník ze zadaných levého horního a pravého dolního souřadnic v milimetrech
        /// </summary>
        /// <param name="lhx">levostranná souřadnice</param>
        /// <param name="lhy">horní souřadnice</param>
        /// <param name="pdx">pravostranná soůřadnice</param>
        /// <param name="pdy">dolní souřadnice</param>
        /// <returns>Rectangle</returns>
        public iTextSharp.text.Rectangle RectFromMM(float lhx, float lhy, float pdx, float pdy)
        {
            // PDF coordinates start at the bottom-left corner, while the arguments are measured
            // from the top edge, so both y values are flipped against heightMM. On A4 (297 mm),
            // with top 10 and bottom 20, the rectangle spans 277 to 287 mm above the bottom edge.
            return new iTextSharp.text.Rectangle(M2P(lhx), M2P(heightMM - pdy), M2P(pdx), M2P(heightMM - lhy));
        }

        public static float M2P(float mm)
        {
            // 72 points per inch divided by 25.4 mm per inch gives about 2.8346 points per mm, so
            // 210 mm is about 595 points.
            return mm * 2.8346f;
        }
        public static float P2M(float points)
        {
            return points == 0 ? 0 : points / 2.8346f;
        }
    }
}
