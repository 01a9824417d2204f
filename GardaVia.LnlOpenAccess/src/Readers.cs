namespace GardaVia.LnlOpenAccess
{
}
