using GarleLio;


namespace PrivaLia.FAC
{
}
