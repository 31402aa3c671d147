/* Stand-in for Windows' iphlpapi.dll GetBestInterface, built as libiphlpapi.so so that Mono's
 * DllImport of "iphlpapi.dll" finds it: the index of the interface that /proc/net/route routes
 * DestAddr through, taking the longest matching mask. */
#include <stdio.h>
#include <stdint.h>
#include <net/if.h>

#define ERROR_NOT_FOUND 1168

int GetBestInterface(uint32_t DestAddr, uint32_t *BestIfIndex)
{
	FILE *routes = fopen("/proc/net/route", "r");
	char line[512], name[IF_NAMESIZE + 1], best[IF_NAMESIZE + 1] = "";
	unsigned int dest, mask, bestMask = 0;
	int found = 0;

	if (routes == NULL)
		return ERROR_NOT_FOUND;
	/* Fields: Iface Destination Gateway Flags RefCnt Use Metric Mask ...; the first line is a header. */
	while (fgets(line, sizeof line, routes) != NULL)
	{
		if (sscanf(line, "%16s %x %*x %*x %*d %*d %*d %x", name, &dest, &mask) != 3)
			continue;
		if ((DestAddr & mask) == dest && (!found || __builtin_popcount(mask) > __builtin_popcount(bestMask)))
		{
			snprintf(best, sizeof best, "%s", name);
			bestMask = mask;
			found = 1;
		}
	}
	fclose(routes);
	if (!found)
		return ERROR_NOT_FOUND;
	*BestIfIndex = if_nametoindex(best);
	return 0;
}
