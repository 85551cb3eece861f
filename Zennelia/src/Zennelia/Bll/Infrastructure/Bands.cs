/*
 * Three enums give the same bands the same single-bit values, so a set of bands can be combined
 * with bitwise OR.
 */
namespace Zennelia.Bll.Infrastructure
{
    //Для Quectel
    enum OreratorBandsQuectel
    {
        /// <summary>
        /// For example, GSM900 | WCDMA2100 is 1 + 16 = 17. All nine bands together give 511.
        /// </summary>
        GSM900    = 1 ,
        GSM1800   = 2 ,
        GSM850    = 4 ,
        GSM1900   = 8 ,
        WCDMA2100 = 16,
        WCDMA1900 = 32 ,
        WCDMA850  = 64,
        WCDMA900  = 128,
        WCDMA800  = 256,
    }
    
    enum OreratorBandsHuawei
    {
        GSM900 = 1,
        GSM1800 = 2,
        GSM850 = 4,
        GSM1900 = 8,
        WCDMA2100 = 16,
        WCDMA1900 = 32,
        WCDMA850 = 64,
        WCDMA900 = 128,
        WCDMA800 = 256,
    }
    
    enum OreratorBandsLongSung  //LongSung
    {
        GSM900 = 1,
        GSM1800 = 2,
        GSM850 = 4,
        GSM1900 = 8,
        WCDMA2100 = 16,
        WCDMA1900 = 32,
        WCDMA850 = 64,
        WCDMA900 = 128,
        WCDMA800 = 256,
    }
}
