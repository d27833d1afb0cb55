#!/bin/bash
# Health check run on Tentacle and SSH targets (HealthCheckScriptUtils reads it as an embedded resource;
# the loaders fill in the {{...}} placeholders). It reports whether the bundled Calamari version is
# present, then runs the machine policy's custom health check script.

function decode_servicemessagevalue
{
    echo -n "$1" | openssl enc -base64 -A -d
}

function encode_servicemessagevalue
{
    echo -n "$1" | openssl enc -base64 -A
}

function get_octopusvariable
{
    INPUT=$(encode_servicemessagevalue "$1")
    case $INPUT in
{{VariableDeclarations}}
        *)
            echo ""
            ;;
    esac
}

function set_octopusvariable
{
    MESSAGE="##octopus[setVariable"
    if [ -n "$1" ]; then
        MESSAGE="$MESSAGE name='$(encode_servicemessagevalue "$1")'"
    fi
    if [ -n "$2" ]; then
        MESSAGE="$MESSAGE value='$(encode_servicemessagevalue "$2")'"
    fi
    MESSAGE="$MESSAGE]"
    echo "$MESSAGE"
}

function fail_healthcheck
{
    echo "##octopus[stdout-error]"
    echo "$1"
    exit 1
}

SHA1_SUPPORT_THRESHOLD="{{Sha1SupportThreshold}}"
if [ -n "$SHA1_SUPPORT_THRESHOLD" ]; then
    echo "SHA1 support level reported by the server: $SHA1_SUPPORT_THRESHOLD"
fi

CALAMARI_VERSION="{{CalamariVersion}}"
CALAMARI_LOCATION="{{CalamariLocation}}"
if [ -d "$CALAMARI_LOCATION" ]; then
    echo "Calamari $CALAMARI_VERSION is present"
    set_octopusvariable "Octopus.HasLatestCalamariVersion" "True"
else
    echo "Calamari $CALAMARI_VERSION is not present"
    set_octopusvariable "Octopus.HasLatestCalamariVersion" "False"
fi

{{MachinePolicyCustomScript}}
