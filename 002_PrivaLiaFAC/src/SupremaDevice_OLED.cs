using IxriTec.Core;


using Suprema.UFScanner;

namespace PrivaLia.FAC
{
}
