/*
 * Request method choice: GET or POST.
 */
namespace IxveTix
{
    enum Method
    {
        GET,
        POST,
    }
}
