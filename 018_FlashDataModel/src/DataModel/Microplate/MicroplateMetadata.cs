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
        if (string.IsNullOrWhiteSpace(plateBarcode) || plateBarcode.Length < 26)
        {
            return;
        }

        this.ProductionLineNumber = plateBarcode.Substring(0, 2);
        this.CodeOfPlate = plateBarcode.Substring(2, 2);
        this.LotNumber = plateBarcode.Substring(4, 10);
        this.Expiration = new ExpirationDate(plateBarcode.Substring(14, 4));
        this.PrimingStroke = new PrimingStroke(plateBarcode.Substring(18, 2));
        this.Identifier = plateBarcode.Substring(20, 6);
        this.Force = new Force(this.Identifier);
    }
}
