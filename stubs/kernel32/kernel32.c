/* Stand-in for the two kernel32.dll calls that Program.cs makes, for Mono on Linux (mapped in
 * App.config). The process already has its terminal, so there is no console to attach. */
int AttachConsole(int dwProcessId)
{
    (void)dwProcessId;
    return 0;
}

int FreeConsole(void)
{
    return 1;
}
