
/*
 * Records one fueling decision at an airport: price, fuel on board before filling, a minimum, and
 * gallons bought, with derived totals. A zero price marks an entry where no fuel is bought.
 */
namespace lorriRo {
    public partial class RealPlan {
        public partial class PathFinding
        {
            public class FuelingInfo
            {
                public readonly String5 AirportCode;
                public readonly float FuelPrice;
                public float FuelRemainingBeforeFillup;
                public float MinFuelRemainingBeforeFillup;
                public float FuelPurchased;
                
                public float FuelAfterFillup {
                    // For example, 12.5 gal remaining plus 30 bought gives 42.5.
                    get { return FuelRemainingBeforeFillup + FuelPurchased; }
                }

                public bool IsValid {
                    get { return FuelPrice != 0; }
                }

                public bool IsNull {
                    // Price 0 is the only no-fuel marker; CreateNull produces it, and IsValid is
                    // the exact opposite.
                    get { return FuelPrice == 0; }
                }

                public float FuelCost {
                    // 30 gal at $5.50 costs 165; a null entry costs 0.
                    get { return FuelPurchased * FuelPrice; }
                }

                public FuelingInfo( String5 aptCode, float fuelPrice, 
                            float fuelRemainingBeforeFill, float minFuelRemainingBeforeFill ) {
                    AirportCode = aptCode;
                    FuelPrice = fuelPrice;
                    FuelRemainingBeforeFillup = fuelRemainingBeforeFill;
                    MinFuelRemainingBeforeFillup = minFuelRemainingBeforeFill;
                }

                public FuelingInfo Clone() {
                    // Shallow copy, so the copy's fuel amounts can change without touching the
                    // original.
                    return MemberwiseClone() as FuelingInfo;
                }

                public static FuelingInfo CreateNull( float fuelRemainingBeforeFill, float minFuelRemainingBeforeFill ) {
                    return new FuelingInfo( String5.Empty, 0, fuelRemainingBeforeFill, minFuelRemainingBeforeFill );
                }

                public override string ToString() {
                    return "Fuel[" + (string) AirportCode + ", $" + FuelPrice.ToString( "0.00" ) + ", " +
                                    FuelRemainingBeforeFillup.ToString() + " gal]";
                }
            }
        }
    }
}
