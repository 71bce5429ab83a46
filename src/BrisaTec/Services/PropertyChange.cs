using BrisaTec;


namespace BrisaTec.Services
{
}
