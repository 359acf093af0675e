{"FacilityKey": "{Facility:F1}"}
