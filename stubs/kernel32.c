/* A stand-in for Windows' kernel32: FreeConsole alone. */
int FreeConsole(void)
{
	return 1;
}
