namespace lorriRo
{
}
