/* Stand-in for the Windows service manager's advapi32.dll under Mono:
   SetServiceStatus accepts every status report the service makes. */
int SetServiceStatus(void *handle, void *status)
{
	return 1;
}
