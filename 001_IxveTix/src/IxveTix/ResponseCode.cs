/*
 * Two-valued outcome: OK or Fail.
 */
namespace IxveTix
{
    public enum ResponseCode
    {
        OK,
        Fail,
    }
}
