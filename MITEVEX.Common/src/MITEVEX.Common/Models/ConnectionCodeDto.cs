/*
 * Holds a numeric connection code with its expiry time; both go to the ValueEquatable base.
 */
namespace MITEVEX.Common.Models;

public class ConnectionCodeDto : ValueEquatable
{
    public int Code { get; set; }
    public DateTime ExpirationUtc { get; set; }

    public ConnectionCodeDto()
    {

    }

    public ConnectionCodeDto(int code, DateTime expirationUtc)
    {
        Code = code;
        ExpirationUtc = expirationUtc;
    }

    protected override IEnumerable<object> GetPropertyValues()
    {
        return [Code, ExpirationUtc];
    }
}
