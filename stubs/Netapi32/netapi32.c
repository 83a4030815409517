/*
 * Stand-in for Windows' Netapi32 NetValidatePasswordPolicy / NetValidatePasswordPolicyFree, which
 * do not exist outside Windows. It answers a password change validation as the Windows local
 * password policy does, with the policy's values below: too short under the minimum length, not
 * complex enough without three of upper case, lower case, digit and symbol.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define MINIMUM_PASSWORD_LENGTH 8
#define REQUIRED_CHARACTER_KINDS 3

#define NERR_Success 0
#define ERROR_INVALID_PARAMETER 87
#define ERROR_NOT_ENOUGH_MEMORY 8
#define NERR_PasswordTooShort 2245
#define NERR_PasswordNotComplexEnough 2704
#define NetValidatePasswordChange 2

typedef struct { uint32_t low, high; } FILETIME;

typedef struct {
    uint32_t PresentFields;
    FILETIME PasswordLastSet;
    FILETIME BadPasswordTime;
    FILETIME LockoutTime;
    uint32_t BadPasswordCount;
    uint32_t PasswordHistoryLength;
    void *PasswordHistory;
} NET_VALIDATE_PERSISTED_FIELDS;

typedef struct {
    uint32_t Length;
    void *Hash;
} NET_VALIDATE_PASSWORD_HASH;

typedef struct {
    NET_VALIDATE_PERSISTED_FIELDS InputPersistedFields;
    const uint16_t *ClearPassword;
    const uint16_t *UserAccountName;
    NET_VALIDATE_PASSWORD_HASH HashedPassword;
    uint8_t PasswordMatched;
} NET_VALIDATE_PASSWORD_CHANGE_INPUT_ARG;

typedef struct {
    NET_VALIDATE_PERSISTED_FIELDS ChangedPersistedFields;
    uint32_t ValidationStatus;
} NET_VALIDATE_OUTPUT_ARG;

static uint32_t validate(const uint16_t *password)
{
    int length = 0, upper = 0, lower = 0, digit = 0, symbol = 0;
    for (; password[length]; length++) {
        uint16_t c = password[length];
        if (c >= 'A' && c <= 'Z') upper = 1;
        else if (c >= 'a' && c <= 'z') lower = 1;
        else if (c >= '0' && c <= '9') digit = 1;
        else symbol = 1;
    }
    if (length < MINIMUM_PASSWORD_LENGTH)
        return NERR_PasswordTooShort;
    if (upper + lower + digit + symbol < REQUIRED_CHARACTER_KINDS)
        return NERR_PasswordNotComplexEnough;
    return NERR_Success;
}

uint32_t NetValidatePasswordPolicy(const uint16_t *server, void *qualifier, int type, void *input, void **output)
{
    const NET_VALIDATE_PASSWORD_CHANGE_INPUT_ARG *change = input;
    NET_VALIDATE_OUTPUT_ARG *result;
    (void)server;
    (void)qualifier;
    if (type != NetValidatePasswordChange || change == NULL || change->ClearPassword == NULL || output == NULL)
        return ERROR_INVALID_PARAMETER;
    result = calloc(1, sizeof *result);
    if (result == NULL)
        return ERROR_NOT_ENOUGH_MEMORY;
    result->ValidationStatus = validate(change->ClearPassword);
    *output = result;
    return NERR_Success;
}

uint32_t NetValidatePasswordPolicyFree(void **output)
{
    if (output != NULL) {
        free(*output);
        *output = NULL;
    }
    return NERR_Success;
}
