using IxriTec.Core;


namespace PrivaLia.FAC
{
}
