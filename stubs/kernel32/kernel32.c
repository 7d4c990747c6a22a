/* Stand-in for Windows' kernel32.dll: only SetEnvironmentVariable, which the runners call to set
   or clear a variable of their own process. A null value removes the variable. */
#include <stdlib.h>

int SetEnvironmentVariable(const char *name, const char *value)
{
	if (value == NULL)
		return unsetenv(name) == 0;
	return setenv(name, value, 1) == 0;
}
