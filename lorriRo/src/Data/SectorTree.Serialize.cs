namespace lorriRo.Data
{
}
