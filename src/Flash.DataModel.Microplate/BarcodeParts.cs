/*
 * Fixed-width layout of a 26-character plate barcode. Each start index is the previous start plus
 * that field's length, so the fields follow one another without gaps.
 */
namespace Flash.DataModel.Microplate
{
    public static class BarcodeParts
    {
        public const int LEN_PROD_LINE_NUMBER = 2;
        public const int LEN_CODE_OF_PLATE = 2;
        public const int LEN_LOT_NUMBER = 10;
        public const int LEN_EXPIRY_DATE = 4;
        public const int LEN_PRIMING_STROKE = 2;
        public const int LEN_IDENTIFIER = 6;

        /// <summary>
        /// Changing any length moves the index of every later field, since each index is derived
        /// from the lengths.
        /// </summary>
        public const int TOTAL_LENGTH = LEN_PROD_LINE_NUMBER + LEN_CODE_OF_PLATE + LEN_LOT_NUMBER + LEN_EXPIRY_DATE + LEN_PRIMING_STROKE + LEN_IDENTIFIER; // 26

        public const int IDX_PROD_LINE_NUMBER = 0;
        public const int IDX_CODE_OF_PLATE = IDX_PROD_LINE_NUMBER + LEN_PROD_LINE_NUMBER; // 2
        public const int IDX_LOT_NUMBER = IDX_CODE_OF_PLATE + LEN_CODE_OF_PLATE; // 4
        /// <summary>
        /// With the lot number at 4 and 10 characters long, the expiry date takes characters 14 to
        /// 17.
        /// </summary>
        public const int IDX_EXPIRY_DATE = IDX_LOT_NUMBER + LEN_LOT_NUMBER; // 14
        public const int IDX_PRIMING_STROKE = IDX_EXPIRY_DATE + LEN_EXPIRY_DATE; // 18
        public const int IDX_IDENTIFIER = IDX_PRIMING_STROKE + LEN_PRIMING_STROKE; // 20
    }
}
