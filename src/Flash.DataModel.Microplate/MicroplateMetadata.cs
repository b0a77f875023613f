// ReSharper disable StringLiteralTypo

namespace Flash.DataModel.Microplate;

public sealed class MicroplateMetadata
{
    public string CodeOfPlate { get; }

    public string LotNumber { get; }

    public string ProductionLineNumber { get; }

    public ExpirationDate Expiration { get; }

    public PrimingStroke PrimingStroke { get; }

    public string Identifier { get; }

    public Force Force { get; }

    public MicroplateMetadata(string plateBarcode)
    {
        // A blank or short barcode leaves every property null instead of throwing, so callers must
        // check for null before use.
        if (string.IsNullOrWhiteSpace(plateBarcode) || plateBarcode.Length < BarcodeParts.TOTAL_LENGTH)
        {
            return;
        }

        // Each field is cut at the fixed offset and length given by the BarcodeParts constants.
        this.ProductionLineNumber = plateBarcode.Substring(BarcodeParts.IDX_PROD_LINE_NUMBER, BarcodeParts.LEN_PROD_LINE_NUMBER);
        this.CodeOfPlate = plateBarcode.Substring(BarcodeParts.IDX_CODE_OF_PLATE, BarcodeParts.LEN_CODE_OF_PLATE);
        this.LotNumber = plateBarcode.Substring(BarcodeParts.IDX_LOT_NUMBER, BarcodeParts.LEN_LOT_NUMBER);
        // The expiry and priming stroke slices are wrapped in parsers that tolerate bad content. A
        // bad expiry becomes null, and a bad priming stroke reports failure from
        // TryGetPrimingStroke.
        this.Expiration = new ExpirationDate(plateBarcode.Substring(BarcodeParts.IDX_EXPIRY_DATE, BarcodeParts.LEN_EXPIRY_DATE));
        this.PrimingStroke = new PrimingStroke(plateBarcode.Substring(BarcodeParts.IDX_PRIMING_STROKE, BarcodeParts.LEN_PRIMING_STROKE));
        this.Identifier = plateBarcode.Substring(BarcodeParts.IDX_IDENTIFIER, BarcodeParts.LEN_IDENTIFIER);
        // Force reads the first two characters of the identifier slice, not of the whole barcode.
        this.Force = new Force(this.Identifier);
    }
}
